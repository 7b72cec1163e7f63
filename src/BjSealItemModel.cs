/*
 * Holds one seal's name, data, width, height, type and start and end times, all as strings, with
 * no logic.
 */
using System.Reflection;

namespace SyteTro
{
    [Obfuscation(Exclude = true)]
    public class BjSealItemModel
    {
        public string sealname { get; set; }
        public string sealData { get; set; }

        public string sealWidth { get; set; }
        public string sealHeight { get; set; }
        public string sealType { get; set; }
        public string startTime { get; set; }
        public string endTime { get; set; }
    }
}
