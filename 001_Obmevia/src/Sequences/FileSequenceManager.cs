/*
 * Stores each sequence's last value as decimal text in a file named after the sequence, inside one
 * folder of the IFileSystem.
 */
using Obmevia.Vfs;

namespace Obmevia.Sequences
{
    public class FileSequenceManager : SequenceManager
    {
        private readonly IFileSystem _fs;
        private readonly VPath _folder;

        public FileSequenceManager(IFileSystem fs, VPath folder)
        {
            _fs = fs;
            _folder = folder;
        }

        protected override int LoadSeed(string name)
        {
            var filePath = _folder.AppendFile(name);
            if (!_fs.FileExists(filePath))
            {
                // A missing file starts the sequence at 0, so its first value is 1.
                return 0;
            }

            // Content that does not parse also leaves result at 0, so the sequence restarts.
            int.TryParse(_fs.ReadAllText(filePath), out var result);
            return result;
        }

        protected override void SaveSeed(string name, int value)
        {
            var filePath = _folder.AppendFile(name);

            var content = value.ToString("D");

            // Runs for every generated value, through the handler that SequenceManager subscribes.
            _fs.WriteAllText(filePath, content);
        }
    }
}
