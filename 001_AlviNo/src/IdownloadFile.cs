/*
 * Contract to start downloading a file from a URL under a given file name.
 */
namespace AlviNo
{
    public interface IdownloadFile
    {
        void StartDownloadFile(string url, string fileName);
    }
}
