/*
 * Declares a package downloader that registers against global state, refreshes the given providers
 * in a mode, reports a resource's package status for launch and dumps debug XML.
 */
using System.Collections.Generic;

namespace Dazzle.Model
{
  public interface IPackageDownloader
  {
    void Refresh(RefreshMode mode, bool foreground, IList<IProvider> providersToRefresh);
    void Register(IGlobalState state);
    PackageStatus GetPackageStatusForLaunch(IResource resource);
    void DbDump(System.Xml.XmlElement e, string options);
  }
} // end namespace
