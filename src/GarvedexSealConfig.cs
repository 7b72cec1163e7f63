/*
 * Holds a name, a path and an lx value, which defaults to 1.
 */
using System.Web.Script.Serialization;

namespace SyteTro
    {
    internal class GarvedexSealConfig
        {
        public string name { get; set; }
        public string path { get; set; }
        public int lx { get; set; } = 1;
        }
    }
