/*
 * FileType equality and hash use only the first constructor argument and are case-sensitive,
 * ignoring the other arguments and the extensions. A null name hashes to 0. FileExtension compares
 * case-sensitively by text and is never equal to a plain string.
 */
using Dazzle.Model;
using Xunit;

public class FileTypeTests
{
    [Fact]
    public void FileTypesAndExtensionsCompareByName()
    {
        var word = new FileType("Word", "Document", "%1");
        var otherWord = new FileType("Word", "Other", "/p %1");
        otherWord.Extensions.Add(new FileExtension(".doc"));
        Assert.Equal(word, otherWord);
        Assert.Equal(word.GetHashCode(), otherWord.GetHashCode());
        Assert.NotEqual(word, new FileType("word", "Document", "%1"));
        Assert.False(word.Equals(null));
        Assert.Equal(0, new FileType(null, null, null).GetHashCode());

        Assert.Equal(new FileExtension(".doc"), new FileExtension(".doc"));
        Assert.NotEqual(new FileExtension(".doc"), new FileExtension(".DOC"));
        Assert.False(new FileExtension(".doc").Equals((object)".doc"));
    }
}
