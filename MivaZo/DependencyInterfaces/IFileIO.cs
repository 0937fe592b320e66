/*
 * Platform file abstraction: writes text or bytes to a file, optionally under a folder path, reads
 * bytes back, lists a directory's files and deletes files.
 */
namespace MivaZo.DependencyInterfaces
{
    public interface IFileIO
    {
        string Root { get;  }

        void WriteToFile(string data, string fileName);

        void WriteToFile(string data, string folderPath, string fileName);

        void WriteToFile(byte[] data, string fileName);

        void WriteToFile(byte[] data, string folderPath, string fileName);

        string[] GetFilesInDirectory(string directory);

        void DeleteFile(string fileName);

        byte[] ReadFromFile(string fileName);
    }
}
