using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AutoUpdateApp
{
    /// <summary>
    /// Places the manifest's files under the game's folder: each is downloaded beside its
    /// destination, checked, and only then put in place, with the old file kept as a backup.
    /// </summary>
    internal static class UpdateFiles
    {
        /// <summary>The full path of a manifest Path under root; nothing outside root is allowed.</summary>
        public static string Resolve(string root, string path)
        {
            char sep = Path.DirectorySeparatorChar;
            string relative = path.Replace('\\', sep).Replace('/', sep);
            if (Path.IsPathRooted(relative)) throw new IOException("Đường dẫn tuyệt đối không được phép: " + path);
            string folder = Path.GetFullPath(root).TrimEnd(sep) + sep;
            string full = Path.GetFullPath(Path.Combine(folder, relative));
            if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || full.Length == folder.Length) throw new IOException("Đường dẫn ra ngoài thư mục game: " + path);
            return full;
        }

        /// <summary>
        /// Downloads src and puts it at destination, keeping the old file at backupPath. Returns
        /// false, with nothing downloaded, where strict and the file on disk already has the
        /// expected Size and SHA256. A file that fails its checks throws IOException and leaves
        /// destination as it was.
        /// </summary>
        public static bool ApplySelected(string src, string destination, string path, string backupPath, long expectedSize, string expectedSha, DownloadProgress progress, TransferLog log, TransferPolicy policy, bool strict)
        {
            if (strict && expectedSize >= 0 && expectedSha != null && File.Exists(destination)
                && new FileInfo(destination).Length == expectedSize && Sha256Of(destination) == expectedSha) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string temp = destination + ".download";
            try
            {
                log("Đang tải: " + path);
                long got;
                using (var file = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite))
                {
                    ReliableTransfer.Download(src, file, progress, log, policy);
                    got = file.Length;
                }
                if (strict && expectedSize >= 0 && got != expectedSize)
                    throw new IOException("Sai kích thước: cần " + expectedSize + " byte, nhận " + got + " byte.");
                if (strict && expectedSha != null && Sha256Of(temp) != expectedSha)
                    throw new IOException("Sai SHA256.");
                CheckStructure(temp, path);
                if (File.Exists(destination))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                    File.Copy(destination, backupPath, true);
                    File.Delete(destination);
                }
                File.Move(temp, destination);
                return true;
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>An .exe or .dll must be a PE image (MZ, then PE\0\0 where 0x3C points); a .pak must start with PACK.</summary>
        private static void CheckStructure(string file, string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                long length = reader.BaseStream.Length;
                if (ext == ".exe" || ext == ".dll")
                {
                    bool valid = length >= 0x40 && reader.ReadUInt16() == 0x5A4D;
                    if (valid) { reader.BaseStream.Position = 0x3C; long pe = reader.ReadUInt32(); valid = pe + 4 <= length; if (valid) { reader.BaseStream.Position = pe; valid = reader.ReadUInt32() == 0x00004550; } }
                    if (!valid) throw new IOException("Tệp " + path + " không phải EXE/DLL hợp lệ.");
                }
                else if (ext == ".pak" && (length < 4 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "PACK"))
                {
                    throw new IOException("Tệp " + path + " không phải PAK hợp lệ.");
                }
            }
        }

        private static string Sha256Of(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
