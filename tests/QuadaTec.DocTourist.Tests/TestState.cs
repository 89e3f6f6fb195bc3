using QuadaTec.DocTourist.Backend.CommonCode;
using QuadaTec.DocTourist.Backend.DataAccess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadaTec.DocTourist.Tests
{
    /// <summary>
    /// Engine.Worker is static: every test starts from a fresh files folder and a reset worker.
    /// </summary>
    public static class TestState
    {
        public static async Task<string> Fresh()
        {
            var dir = Directory.CreateTempSubdirectory("doctourist").FullName;
            Engine.Worker.Connector = null;
            Engine.Worker.Data = null;
            Engine.Worker.Metadata.OnlineUser = null;
            Engine.Worker.Metadata.OfflineUser = null;
            Engine.Worker.Metadata.Platform = Platform.NONE;
            Engine.Worker.Metadata.LoggedIn = false;
            await Engine.Worker.Initialize(dir);
            return dir;
        }
    }
}
