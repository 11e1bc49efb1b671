/*
 * Declares an icon that can write itself into a directory and report its file name.
 */
namespace Dazzle.Model {
	public interface IIcon {
		void WriteToFile(string directory);
		string Filename { get; }
	}
} // end namespace
