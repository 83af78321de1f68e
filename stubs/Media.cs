// Stand-in for Orchard Core's media file store: media paths are served under /media/.
namespace OrchardCore.Media;

public interface IMediaFileStore
{
    string MapPathToPublicUrl(string path);
}

public sealed class MediaFileStore : IMediaFileStore
{
    public string MapPathToPublicUrl(string path) => "/media/" + path.TrimStart('/');
}
