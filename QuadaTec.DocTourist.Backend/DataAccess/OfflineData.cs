/*
 * Root object serialized to the data file: a model version number and the list of drops.
 */
using QuadaTec.DocTourist.Backend.CommonCode;
using System.Collections.Generic;

namespace QuadaTec.DocTourist.Backend.DataAccess
{
    public class OfflineData
    {
        public int ModelVersion { get; set; }
        public List<DropUnit> Drops { get; set; } = new List<DropUnit>();
    }
}
