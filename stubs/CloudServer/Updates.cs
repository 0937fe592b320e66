// Stand-in for the app's cloud backend (its update files): writes, when the server starts, the files
// the update endpoints serve from the data folder's updates/ (beside the committed coachtype-<type>.json
// software information): software-<id>.zip, the Nordic DFU package of each software (a .dat init
// packet and a .bin image of placeholder bytes that begins with the software's Tag, ASCII and
// NUL-ended, the build a coach reports after it); files-<systemId>.zip, each system's ATC firmware set
// (flash, memory-map and feature-code parts packed with the project's FwHelper.Encode); and
// btom-<systemId>.bin, each system's BTOM image, whose first 4 bytes are the system id (Int32,
// little-endian), so the coach stand-in knows which system it was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ATCFirmwareFile;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVo;

namespace CloudServer
{
    public static class UpdateFiles
    {
        public static void Write(string dataDir)
        {
            string updates = Path.Combine(dataDir, "updates");
            Directory.CreateDirectory(updates);
            foreach (string info in Directory.GetFiles(updates, "coachtype-*.json"))
            {
                JObject software = JObject.Parse(File.ReadAllText(info));
                int id = (int)software["Id"];
                byte[] app = Placeholder(5000, id);
                Encoding.ASCII.GetBytes((string)software["Tag"] + "\0").CopyTo(app, 0);
                File.WriteAllBytes(Path.Combine(updates, $"software-{id}.zip"), Zip(("app.dat", Placeholder(64, id)), ("app.bin", app)));
            }

            var manufacturers = JsonConvert.DeserializeObject<List<Manufacturer>>(File.ReadAllText(Path.Combine(dataDir, "manufacturers.json")));
            foreach (SystemEntry system in manufacturers.SelectMany(m => m.Systems))
            {
                string parts = $"{system.Configuration}v{system.Version}";
                var set = new List<FwFile>
                {
                    new FwFile(Hex(Placeholder(64, system.Id)), $"1-Flash_{parts}.hex"),
                    new FwFile(Hex(Placeholder(32, system.Id + 1)), $"E1-Map_{parts}.hex"),
                    new FwFile(Placeholder(48, system.Id + 2), $"FC255-Features_{parts}.fc")
                };
                File.WriteAllBytes(Path.Combine(updates, $"files-{system.Id}.zip"), Zip(($"system-{system.Id}.fw", FwHelper.Encode(set))));

                byte[] image = Placeholder(300, system.Id);
                BitConverter.GetBytes(system.Id).CopyTo(image, 0);
                File.WriteAllBytes(Path.Combine(updates, $"btom-{system.Id}.bin"), image);
            }
        }

        /// <summary>What SoftwareUpdates/ByCoachV2 answers: the coach type's software, or null when the
        /// coach's last reported details (Coach/UpdateCoachDetails) say it already runs it.</summary>
        public static string SoftwareFor(Store store, string coachId, int coachType)
        {
            string path = store.DataFile($"updates/coachtype-{coachType}.json");
            if (path == null)
            {
                return "null";
            }
            string info = File.ReadAllText(path);
            return store.Coaches.TryGetValue(coachId ?? "", out Coach coach) && coach.SoftwareUpdateId == (int)JObject.Parse(info)["Id"] ? "null" : info;
        }

        static byte[] Placeholder(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

        /// <summary>Intel HEX: 16-byte data records from address 0, then the end record.</summary>
        static byte[] Hex(byte[] data)
        {
            var text = new StringBuilder();
            for (int address = 0; address < data.Length; address += 16)
            {
                byte[] record = new[] { (byte)Math.Min(16, data.Length - address), (byte)(address >> 8), (byte)address, (byte)0 }
                    .Concat(data.Skip(address).Take(16)).ToArray();
                byte sum = (byte)-record.Sum(b => b);
                text.Append(':').Append(Convert.ToHexString(record)).Append(sum.ToString("X2")).Append("\r\n");
            }
            text.Append(":00000001FF\r\n");
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        static byte[] Zip(params (string Name, byte[] Data)[] entries)
        {
            using var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var (name, data) in entries)
                {
                    using Stream entry = archive.CreateEntry(name, CompressionLevel.NoCompression).Open();
                    entry.Write(data, 0, data.Length);
                }
            }
            return stream.ToArray();
        }
    }
}
