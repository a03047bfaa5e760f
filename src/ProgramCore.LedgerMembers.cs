/*
 * Members of the ledger model that the window and the query workflow read but the stored XML
 * does not carry: the date of a record's last recorded payment, the type implied by an
 * application number, a saved view's time stamp, a stored path resolved for reading, and the hash helper the receipt pipeline uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentRecord
        {
            /// <summary>The newest payment date among fees of kind paid, as the ledger row shows it; null when none.</summary>
            [XmlIgnore]
            public DateTime? LastPaidAtUtc
            {
                get
                {
                    return (Fees ?? new List<FeeRecord>()).Where(f => f != null && f.Kind == "paid" && f.PaymentDate.HasValue)
                        .Select(f => f.PaymentDate).OrderByDescending(d => d).FirstOrDefault();
                }
            }
        }

        public sealed partial class LedgerSavedView
        {
            /// <summary>When the view was saved, as round-trip UTC text; a view stored without one keeps its load time.</summary>
            public string UpdatedAt { get; set; } = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        public static partial class PatentMetadata
        {
            /// <summary>
            /// The patent type that a Chinese application number encodes: the fifth digit of a
            /// 13-character number, the third of a 9-character one (1 or 8 invention, 2 or 9
            /// utility model, 3 design). Anything else gives "".
            /// </summary>
            public static string TypeFromNumber(string number)
            {
                string value = PatentStore.NormalizeApplicationNumber(number);
                char code;
                if (value.Length == 13) code = value[4];
                else if (value.Length == 9) code = value[2];
                else return "";
                switch (code)
                {
                    case '1': case '8': return "发明";
                    case '2': case '9': return "实用新型";
                    case '3': return "外观设计";
                    default: return "";
                }
            }
        }

        public sealed partial class PatentStore
        {
            /// <summary>A stored file path made absolute for reading: quotes trimmed and environment variables expanded.</summary>
            public static string ResolvePath(string path)
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables((path ?? "").Trim().Trim('"')));
            }
        }

        public sealed partial class PatentWindow
        {
            /// <summary>The receipt pipeline's content hash of a file (upper-case SHA-256 hex).</summary>
            private static string Sha256(string path)
            {
                return new FileHashMatcher { file = path }.ComputeFileHashHex();
            }
        }
    }
}
