/*
 * The small readers CnipaBasicInfo.Parse uses over one scanned reply: member lookup, text of a
 * member, numeric equality, the isShow flag of a block and the blank-skipping field collector.
 */
using System;
using System.Globalization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class CnipaBasicInfo
        {
            /// <summary>Looks a member up; a parent that is not an object has none.</summary>
            private static bool Member(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key, out CnipaClient.JsonSpan value)
            {
                return json.TryGetMember(obj, key, out value);
            }

            /// <summary>"" when absent; a string member is decoded, any other member comes back as its JSON text.</summary>
            private static string Text(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key)
            {
                CnipaClient.JsonSpan value;
                if (!Member(json, obj, key, out value)) return "";
                return value.Kind == '"' ? CnipaFeeMapper.DecodeString(json.Slice(value)) : json.Slice(value);
            }

            /// <summary>True when the member is a JSON number equal to expected, such as httpStatus 200.</summary>
            private static bool NumberEquals(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key, int expected)
            {
                CnipaClient.JsonSpan value; int number;
                return Member(json, obj, key, out value) && value.Kind == 'n' && CnipaClient.TryParseInt32Value(json.Slice(value), out number) && number == expected;
            }

            /// <summary>A block is hidden only by a literal isShow false; a missing flag counts as shown.</summary>
            private static bool Shown(CnipaClient.JsonScanner json, CnipaClient.JsonSpan block)
            {
                CnipaClient.JsonSpan isShow;
                return !Member(json, block, "isShow", out isShow) || json.Slice(isShow) != "false";
            }

            /// <summary>Collects a trimmed field value; blank values are not collected.</summary>
            private static void Add(CnipaBasicInfoResult result, string key, string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                result.Fields[key] = value.Trim();
            }
        }
    }
}
