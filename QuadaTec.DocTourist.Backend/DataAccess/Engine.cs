/*
 * Holds the shared state every data operation works on: one static Worker instance, the data and
 * metadata file paths, and the loaded data. Initialize must run first so that both paths are set
 * and the metadata is loaded.
 */
using System.IO;
using System.Threading.Tasks;

namespace QuadaTec.DocTourist.Backend.DataAccess
{
    public class Engine
    {
        public IDataBridge Connector { get; set; }
        public Metadata Metadata { get; } = new Metadata();
        public OfflineData Data { get; set; }
        public string DataFile { get; set; }
        public static Engine Worker { get; } = new Engine();
        public async Task Initialize(string workingDir)
        {
            await Task.Run(async () =>
            {
                DataFile = Path.Combine(workingDir, "data.dat");
                Metadata.MetadataFile = Path.Combine(workingDir, "meta.dtt");
                await Metadata.LoadMetadata();
            });
        }
    }
}
