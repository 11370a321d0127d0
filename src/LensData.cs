/*
 * Holds the last parsed replies to the lens N and K4 commands as value types, so copies already
 * returned do not change when later commands update the held struct.
 */
namespace BeltaTix
{
    public struct LensData
    {
        public N NDataset;
        public K4 K4Dataset;
        
        /// <summary>
        /// Every field is a raw substring of the reply, not converted to numbers.
        /// </summary>
        public struct N
        {
            public string CompleteCommand { get; set; }
            public string SerialNumber { get; set; }
            public string OwnerData { get; set; }
            public string LensType { get; set; }
            public string FocalLengthMin { get; set; }
            public string FocalLengthMax { get; set; }
            public string StartUpUnits { get; set; }
            public string TransmissionFactor { get; set; }
            public string FirmwareVersion { get; set; }
            public bool CompatibleWithCooke { get; set; }
        }
        public struct K4
        {
            public string CompleteCommand { get; set; }
            public string NameOfLensType { get; set; }
            public bool CompatibleWithCooke { get; set; }
        }
    }// end of LensData
}
