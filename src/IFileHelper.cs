/*
 * Abstracts turning a file name into a local or external path.
 */
namespace Nautilus
{
    public interface IFileHelper
    {
        string GetLocalFilePath(string filename);

        string GetExternalFilePath(string filename);
    }
}
