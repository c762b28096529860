// Stand-in for PCLStorage: folders and files of the local file system, over System.IO.
// Text is written as UTF-8 without a byte order mark.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption { ReplaceExisting, OpenIfExists }
    public enum FileAccess { ReadAndWrite }

    public interface IFileSystem
    {
        Task<IFolder> GetFolderFromPathAsync(string path);
    }

    public interface IFolder
    {
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
    }

    public interface IFile
    {
        Task WriteAllTextAsync(string contents);
        Task<Stream> OpenAsync(FileAccess fileAccess);
    }

    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new LocalFileSystem();
    }

    sealed class LocalFileSystem : IFileSystem
    {
        public Task<IFolder> GetFolderFromPathAsync(string path)
        {
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException("Folder not found: " + path);
            return Task.FromResult<IFolder>(new LocalFolder(path));
        }
    }

    sealed class LocalFolder : IFolder
    {
        readonly string path;

        public LocalFolder(string path)
        {
            this.path = path;
        }

        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
        {
            // The app only opens its folders if they exist (OpenIfExists).
            string target = Path.Combine(path, desiredName);
            Directory.CreateDirectory(target);
            return Task.FromResult<IFolder>(new LocalFolder(target));
        }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            // The app only replaces its files (ReplaceExisting).
            string target = Path.Combine(path, desiredName);
            File.Create(target).Dispose();
            return Task.FromResult<IFile>(new LocalFile(target));
        }
    }

    sealed class LocalFile : IFile
    {
        readonly string path;

        public LocalFile(string path)
        {
            this.path = path;
        }

        public async Task WriteAllTextAsync(string contents)
        {
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
                await writer.WriteAsync(contents).ConfigureAwait(false);
        }

        public Task<Stream> OpenAsync(FileAccess fileAccess)
        {
            return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.None));
        }
    }
}
