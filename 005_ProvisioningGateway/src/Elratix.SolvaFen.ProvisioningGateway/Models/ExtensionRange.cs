/*
 * Describes one numeric extension range read from JSON, and uses the settings list of such ranges
 * to check extensions and choose the next one to hand out. GetNextExtension first tries the number
 * after the last assigned one; if no range holds it, it sorts the ranges by start and jumps to the
 * start of the range that follows the one holding the last assigned value.
 */
using System;
using Newtonsoft.Json;

namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
    public class ExtensionRange
    {
        [JsonProperty("start")]
        public int Start { get; set; }
        [JsonProperty("end")]
        public int End { get; set; }

        //test if valid - start should be less than end;
        [JsonIgnore]
        public bool Valid { get { return (Start < End); } }
        [JsonIgnore]
        public int ExtensionLength
        {
            // Counts the digits of Start, so Start 2000 gives 4; a negative Start also counts its
            // minus sign.
            get { return Start.ToString().Length; }
        }

        public bool IsInRange(int? extension)
        {
            if (!extension.HasValue)
            {
                return false;
            }
            // Both ends are inclusive: with Start 100 and End 199, both 100 and 199 are in range.
            return (extension >= Start) && (extension <= End);
        }

        //test if ext is in one of ranges in settings.
        public static bool IsExtensionValid(GlobalSettings globalSettings, int? ext)
        {
            if (!ext.HasValue)
            {
                return false;
            }
            foreach (ExtensionRange range in globalSettings.ValidExtensionRanges)
            {
                if (range.IsInRange(ext))
                {
                    return true;
                }
            }
            return false;
        }

        public static int? GetNextExtension(GlobalSettings globalSettings, int? lastAssigned)
        {
            // A null lastAssigned makes lastAssigned + 1 null as well, so this test fails, no
            // range matches null below, and the method returns null. With ranges 100-199 and
            // 300-399 and lastAssigned 199, 200 is invalid, 199 is found in the first sorted
            // range, and 300 comes back.
            if (IsExtensionValid(globalSettings, lastAssigned + 1))
            {
                return lastAssigned + 1;
            }
            else
            {
                //find current range. change it to next one.
                ExtensionRange[] ranges = globalSettings.ValidExtensionRanges;
                Array.Sort(ranges, (a, b) => a.Start.CompareTo(b.Start));
                // The loop stops before the last range because it has no successor, so a
                // lastAssigned at the end of the highest range yields null.
                for (int i = 0; i < ranges.Length - 1; i++)
                {
                    if (ranges[i].IsInRange(lastAssigned))
                    {
                        return ranges[i + 1].Start;
                    }
                }
                return null;
            }
        }

    }
}
