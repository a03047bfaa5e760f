/*
 * Maps one fee reply (the four fyxx sections split out by CnipaClient.ParseResponse) onto ledger
 * values: official fee records, per-year assessments, late-fee tiers and receipt notices, plus
 * whether the reply is complete enough to replace what the ledger holds. DecodeString unescapes
 * a quoted JSON string slice for every reader of the official replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class CnipaFeeMapper
        {
            /// <summary>
            /// The field names read inside the rows of the four sections, kept in one place. They
            /// are not confirmed against the live site: a renamed field shows up as an Issue (and
            /// so as an incomplete mapping), never as a silently wrong amount.
            /// </summary>
            private static class Field
            {
                public const string FeeType = "feiyongzl";     // 费用种类, e.g. 发明专利第5年年费
                public const string Year = "niandu";           // 年度 (optional; else read from FeeType)
                public const string Amount = "jine";           // 金额
                public const string State = "feiyongzt";       // 费用状态, e.g. 费不足 / 费足
                public const string PaymentDate = "jiaofeirq"; // 缴费日期
                public const string DueDate = "jiaofeijzr";    // 缴费截止日
                public const string ReceiptNumber = "shoujuh"; // 收据号
                public const string IssuedAt = "fawenrq";      // 发文日期
                public const string PeriodStart = "qishirq";   // 滞纳金区间起始日
                public const string PeriodEnd = "zhongzhirq";  // 滞纳金区间终止日
                public const string AnnualBase = "nianfeije";  // 年费金额
                public const string Penalty = "zhinajinje";    // 滞纳金金额
                public const string Total = "heji";            // 合计
            }

            /// <summary>
            /// Maps a successful fee reply. CanCommit needs a successful query with a valid number
            /// and at least one readable section. Complete needs all four sections and the receipt
            /// list (or, for a confirmed terminated or pre-grant patent, the paid and receipt
            /// sections only) and no row refused; refused rows are listed in Issues and skipped.
            /// </summary>
            public static CnipaFeeMapResult Map(CnipaFeeQueryResult query)
            {
                var result = new CnipaFeeMapResult();
                if (query == null) return result;
                string number = CnipaClient.NormalizeApplicationNumber(query.ApplicationNumber);
                result.ApplicationNumber = number ?? "";
                bool anySection = query.HasPaidSection || query.HasPayableSection || query.HasPenaltySection || query.HasReceiptNoticeList;
                if (!query.Success || number == null || !anySection) return result;
                DateTime observed = query.QueriedAtUtc;
                var ids = new HashSet<string>(StringComparer.Ordinal);
                var paidByYear = new Dictionary<int, decimal>();
                var openByYear = new Dictionary<int, decimal>();
                var insufficientYears = new HashSet<int>();
                int index = 0;
                foreach (string raw in query.PaidRecordsJson ?? new List<string>())
                {
                    var row = ReadRow(result, CnipaClient.PaidSection, index++, raw);
                    if (row == null) continue;
                    string feeType = row.Text(Field.FeeType);
                    int year = row.YearFrom(feeType);
                    bool penalty = IsLateFee(feeType);
                    decimal? amount = row.Amount(Field.Amount);
                    DateTime? paidOn = row.Date(Field.PaymentDate);
                    if (feeType.Length == 0 || !paidOn.HasValue || (!penalty && IsAnnualFee(feeType) && year <= 0)) { row.Refuse("缺少费用种类、年度或缴费日期"); continue; }
                    var fee = NewFee(row, penalty ? "penalty_paid" : "paid", feeType, year, amount, observed);
                    fee.PaymentDate = paidOn;
                    if (!ids.Add(fee.OfficialRecordId)) continue;
                    result.OfficialFees.Add(fee);
                    if (!penalty && IsAnnualFee(feeType)) paidByYear[year] = (paidByYear.ContainsKey(year) ? paidByYear[year] : 0M) + (amount ?? 0M);
                }
                index = 0;
                foreach (string raw in query.PayableRecordsJson ?? new List<string>())
                {
                    var row = ReadRow(result, CnipaClient.PayableSection, index++, raw);
                    if (row == null) continue;
                    string feeType = row.Text(Field.FeeType);
                    int year = row.YearFrom(feeType);
                    bool penalty = IsLateFee(feeType);
                    decimal? amount = row.Amount(Field.Amount);
                    DateTime? due = row.Date(Field.DueDate);
                    // Evaluate drops payables without a due date, so such a row cannot be mapped.
                    if (feeType.Length == 0 || !due.HasValue || (!penalty && IsAnnualFee(feeType) && year <= 0)) { row.Refuse("缺少费用种类、年度或截止日"); continue; }
                    string state = row.Text(Field.State);
                    bool insufficient = state.Contains("费不足");
                    bool settled = !insufficient && state.Contains("费足");
                    var fee = NewFee(row, penalty ? "penalty" : settled ? "payable_settled" : "payable", feeType, year, amount, observed);
                    fee.DueDate = due;
                    fee.OfficialInsufficient = insufficient;
                    if (!ids.Add(fee.OfficialRecordId)) continue;
                    result.OfficialFees.Add(fee);
                    if (penalty || !IsAnnualFee(feeType)) continue;
                    if (insufficient) insufficientYears.Add(year);
                    if (!settled) openByYear[year] = (openByYear.ContainsKey(year) ? openByYear[year] : 0M) + (amount ?? 0M);
                }
                index = 0;
                foreach (string raw in query.PenaltyRecordsJson ?? new List<string>())
                {
                    var row = ReadRow(result, CnipaClient.PenaltySection, index++, raw);
                    if (row == null) continue;
                    DateTime? start = row.Date(Field.PeriodStart), end = row.Date(Field.PeriodEnd);
                    decimal? annual = row.Amount(Field.AnnualBase), late = row.Amount(Field.Penalty), total = row.Amount(Field.Total);
                    if (!start.HasValue || !end.HasValue || end.Value < start.Value || !annual.HasValue || !late.HasValue) { row.Refuse("滞纳金区间或金额无法识别"); continue; }
                    result.PenaltyTiers.Add(new CnipaPenaltyTier
                    {
                        PeriodStart = start.Value, PeriodEnd = end.Value,
                        AnnualBaseAmount = annual.Value, PenaltyAmount = late.Value,
                        TotalAmount = total ?? annual.Value + late.Value,
                        YearNo = Math.Max(0, row.YearFrom(row.Text(Field.FeeType)))
                    });
                }
                index = 0;
                var noticeYears = new Dictionary<int, decimal>();
                foreach (string raw in query.ReceiptNoticeRecordsJson ?? new List<string>())
                {
                    var row = ReadRow(result, CnipaClient.ReceiptNoticeSection, index++, raw);
                    if (row == null) continue;
                    string receipt = row.Text(Field.ReceiptNumber), feeType = row.Text(Field.FeeType);
                    if (receipt.Length == 0) { row.Refuse("缺少收据号"); continue; }
                    var notice = new CnipaReceiptNotice
                    {
                        ReceiptNumber = receipt, FeeType = feeType, YearNo = Math.Max(0, row.YearFrom(feeType)),
                        Amount = row.Amount(Field.Amount), PaymentDate = row.Date(Field.PaymentDate), IssuedAt = row.Date(Field.IssuedAt)
                    };
                    if (result.ReceiptNotices.Any(n => n.ReceiptNumber == notice.ReceiptNumber && n.YearNo == notice.YearNo)) continue;
                    result.ReceiptNotices.Add(notice);
                    if (notice.YearNo > 0 && IsAnnualFee(feeType) && !IsLateFee(feeType))
                        noticeYears[notice.YearNo] = (noticeYears.ContainsKey(notice.YearNo) ? noticeYears[notice.YearNo] : 0M) + (notice.Amount ?? 0M);
                }
                // A year paid in the paid section with nothing open or short is officially paid; a
                // year with a payment but also an open or short payable, or seen only through a
                // receipt notice, is a payment observed and stays for IsOfficiallyConfirmedYear.
                foreach (int year in paidByYear.Keys.Union(noticeYears.Keys).OrderBy(y => y))
                {
                    bool paid = paidByYear.ContainsKey(year);
                    result.AnnualYears.Add(new CnipaYearAssessment
                    {
                        YearNo = year,
                        Status = paid && !openByYear.ContainsKey(year) && !insufficientYears.Contains(year) ? "official_paid" : "payment_observed",
                        PaidAmount = paid ? paidByYear[year] : noticeYears[year],
                        PayableAmount = openByYear.ContainsKey(year) ? (decimal?)openByYear[year] : null
                    });
                }
                bool sections = query.HasAllFourSections || ((query.ConfirmedTerminated || query.ConfirmedPreGrant) &&
                    !query.HasPayableSection && !query.HasPenaltySection && query.HasPaidSection && query.HasReceiptNoticeSection && query.HasReceiptNoticeList);
                result.Complete = sections && result.Issues.Count == 0;
                result.CanCommit = true;
                return result;
            }

            private static bool IsLateFee(string feeType) { return feeType.Contains("滞纳"); }
            private static bool IsAnnualFee(string feeType) { return feeType.Contains("年费"); }

            private static FeeRecord NewFee(FeeRow row, string kind, string feeType, int year, decimal? amount, DateTime observed)
            {
                return new FeeRecord
                {
                    Kind = kind, Source = "cnipa", FeeType = feeType, YearNo = Math.Max(0, year),
                    Amount = amount ?? 0M, AmountKnown = amount.HasValue, ObservedAtUtc = observed,
                    OfficialRecordId = row.RecordId(kind)
                };
            }

            /// <summary>Scans one raw row; a row that is not a JSON object is listed as an issue and skipped.</summary>
            private static FeeRow ReadRow(CnipaFeeMapResult result, string section, int index, string raw)
            {
                var row = new FeeRow { Result = result, Section = section, Index = index };
                try
                {
                    row.Scanner = new CnipaClient.JsonScanner(raw);
                    row.Root = row.Scanner.ParseDocument();
                    if (row.Root.Kind == '{') return row;
                }
                catch (FormatException) { }
                row.Refuse("不是 JSON 对象");
                return null;
            }

            private sealed class FeeRow
            {
                public CnipaFeeMapResult Result;
                public string Section;
                public int Index;
                public CnipaClient.JsonScanner Scanner;
                public CnipaClient.JsonSpan Root;

                public void Refuse(string reason) { Result.Issues.Add(Section + "[" + Index.ToString(CultureInfo.InvariantCulture) + "]：" + reason); }

                /// <summary>A member as trimmed text: strings decoded, numbers as written, "" when absent or null.</summary>
                public string Text(string key)
                {
                    CnipaClient.JsonSpan value;
                    if (!Scanner.TryGetMember(Root, key, out value) || value.Kind == 'N') return "";
                    return (value.Kind == '"' ? DecodeString(Scanner.Slice(value)) : Scanner.Slice(value)).Trim();
                }

                /// <summary>The year field when it holds 1–99, else the 第N年 of the fee type; 0 when neither.</summary>
                public int YearFrom(string feeType)
                {
                    int year;
                    if (int.TryParse(Text(Field.Year), NumberStyles.None, CultureInfo.InvariantCulture, out year) && year >= 1 && year <= 99) return year;
                    var match = System.Text.RegularExpressions.Regex.Match(feeType ?? "", @"第\s*([1-9][0-9]?)\s*年");
                    return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                }

                /// <summary>An amount in yuan from a number or a text such as "￥1,200.00元"; null when absent or unreadable.</summary>
                public decimal? Amount(string key)
                {
                    string text = Text(key).Replace("￥", "").Replace("¥", "").Replace("元", "").Replace(",", "").Trim();
                    decimal value;
                    return text.Length > 0 && decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value) && value >= 0M ? value : (decimal?)null;
                }

                /// <summary>A calendar date from yyyy-MM-dd, yyyyMMdd, yyyy/MM/dd (a time part is ignored) or Unix milliseconds.</summary>
                public DateTime? Date(string key)
                {
                    string text = Text(key);
                    long milliseconds;
                    if (System.Text.RegularExpressions.Regex.IsMatch(text, "^[0-9]{12,13}$") && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out milliseconds))
                        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).ToOffset(TimeSpan.FromHours(8)).Date;
                    if (text.Length > 10 && (text[10] == ' ' || text[10] == 'T')) text = text.Substring(0, 10);
                    DateTime date;
                    return DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyyMMdd", "yyyy/MM/dd", "yyyy.MM.dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : (DateTime?)null;
                }

                /// <summary>
                /// An id stable for the same official row across queries: the section, kind and
                /// the row's identifying values hashed, so unrelated fields in the row may change.
                /// </summary>
                public string RecordId(string kind)
                {
                    string key = string.Join("\u001F", Section, kind, Text(Field.FeeType), Text(Field.Year), Text(Field.Amount), Text(Field.PaymentDate), Text(Field.DueDate), Text(Field.ReceiptNumber));
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                        return "cnipa-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), 0, 16).Replace("-", "").ToLowerInvariant();
                }
            }

            /// <summary>
            /// Unescapes a JSON string literal given with its quotes, such as "\"a\\u0041\"" to
            /// "aA". Anything that is not one well-formed literal throws FormatException.
            /// </summary>
            public static string DecodeString(string literal)
            {
                if (literal == null || literal.Length < 2 || literal[0] != '"' || literal[literal.Length - 1] != '"')
                    throw new FormatException("JSON 字符串格式错误");
                int end = literal.Length - 1;
                if (literal.IndexOf('\\') < 0)
                {
                    string plain = literal.Substring(1, end - 1);
                    foreach (char c in plain) if (c < ' ' || c == '"') throw new FormatException("JSON 字符串格式错误");
                    return plain;
                }
                var builder = new StringBuilder(end);
                for (int i = 1; i < end; i++)
                {
                    char c = literal[i];
                    if (c < ' ' || c == '"') throw new FormatException("JSON 字符串格式错误");
                    if (c != '\\') { builder.Append(c); continue; }
                    if (++i >= end) throw new FormatException("JSON 转义格式错误");
                    switch (literal[i])
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u':
                            int code;
                            if (i + 4 >= end || !int.TryParse(literal.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                throw new FormatException("JSON 转义格式错误");
                            builder.Append((char)code); i += 4; break;
                        default: throw new FormatException("JSON 转义格式错误");
                    }
                }
                return builder.ToString();
            }
        }
    }
}
