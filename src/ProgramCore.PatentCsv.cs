/*
 * Converts between CSV text and patent records. Import reads the whole file and splits it with the
 * quote-aware Parse. It maps header names to column indexes through aliases and builds one
 * PatentRecord per non-blank row, adding a manual payable annual-fee entry when the fee columns
 * are filled. Export writes the fixed Header and one fully quoted row per record, using the manual
 * payable fee with the earliest due date. Any bad row makes the whole import throw with its line
 * number, so no partial list is returned.
 */
using System.Linq;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static class PatentCsv
        {
            /// <summary>
            /// Sets Export's column order. Each name is also the first alias Import looks for, so
            /// an exported file can be imported again.
            /// </summary>
            private static readonly string[] Header = { "申请号", "专利名称", "专利类型", "申请人", "权利人", "法律状态", "申请日", "授权日", "备注", "下一年费年度", "下次缴费截止日", "应缴金额", "发明人姓名" };
            public static System.Collections.Generic.List<ProgramCore.PatentRecord> Import(string path)
            {
                if (string.IsNullOrWhiteSpace(path)) throw new System.ArgumentException("请选择 CSV 文件。", nameof(path));
                string text;
                // With detection enabled, a byte-order mark decides the encoding; without one the
                // text is read as UTF-8.
                using (var reader = new System.IO.StreamReader(path, System.Text.Encoding.UTF8, true)) text = reader.ReadToEnd();
                var rows = Parse(text);
                if (rows.Count == 0) return new System.Collections.Generic.List<ProgramCore.PatentRecord>();
                var columns = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
                // Header names are trimmed and matched case-insensitively. If two headers share a
                // name, the later column wins because the assignment overwrites the earlier one.
                for (var i = 0; i < rows[0].Count; i++) columns[rows[0][i].Trim()] = i;
                // FindColumn tries the aliases in order and returns -1 when none match. Cell turns
                // -1 into an empty string, so every column except the application number is
                // optional.
                var appColumn = FindColumn(columns, "申请号", "申请编号", "ApplicationNumber");
                if (appColumn < 0) throw new System.IO.InvalidDataException("CSV 缺少申请号列。");
                var result = new System.Collections.Generic.List<ProgramCore.PatentRecord>();
                var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                for (var row = 1; row < rows.Count; row++)
                {
                    var values = rows[row];
                    // Skips rows whose cells are all blank, including a blank line, which Parse
                    // returns as a single empty cell.
                    if (values.All(string.IsNullOrWhiteSpace)) continue;
                    var number = Cell(values, appColumn).Trim();
                    var key = ProgramCore.PatentStore.NormalizeApplicationNumber(number);
                    if (key.Length == 0) throw new System.IO.InvalidDataException("CSV 第 " + (row + 1) + " 行缺少申请号。");
                    // Duplicates are found by normalized key, while the stored ApplicationNumber
                    // keeps the trimmed text as written.
                    if (!seen.Add(key)) throw new System.IO.InvalidDataException("CSV 含重复申请号：" + number);
                    var record = new ProgramCore.PatentRecord
                    {
                        ApplicationNumber = number,
                        Title = Cell(values, FindColumn(columns, "专利名称", "名称", "Title")),
                        PatentType = Cell(values, FindColumn(columns, "专利类型", "类型", "PatentType")),
                        Applicant = Cell(values, FindColumn(columns, "申请人", "Applicant")),
                        Inventors = Cell(values, FindColumn(columns, "发明人姓名", "发明人", "Inventors")),
                        Owner = Cell(values, FindColumn(columns, "权利人", "专利权人", "Owner")),
                        LegalStatus = Cell(values, FindColumn(columns, "法律状态", "LegalStatus")),
                        Notes = Cell(values, FindColumn(columns, "备注", "Notes"))
                    };
                    record.ApplicationDate = ParseDate(Cell(values, FindColumn(columns, "申请日", "申请日期", "ApplicationDate")), row + 1);
                    record.GrantDate = ParseDate(Cell(values, FindColumn(columns, "授权日", "授权日期", "GrantDate")), row + 1);
                    var yearText = Cell(values, FindColumn(columns, "下一年费年度", "YearNo")).Trim();
                    var dueText = Cell(values, FindColumn(columns, "下次缴费截止日", "DueDate")).Trim();
                    var amountText = Cell(values, FindColumn(columns, "应缴金额", "AmountDue")).Trim();
                    // Filling any one of the three fee cells turns on the fee checks. The year
                    // must be an integer from 1 to 99 and the due date must be present, but the
                    // amount may stay blank.
                    if (yearText.Length > 0 || dueText.Length > 0 || amountText.Length > 0)
                    {
                        int year;
                        if (!int.TryParse(yearText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out year) || year < 1 || year > 99 || dueText.Length == 0)
                            throw new System.IO.InvalidDataException("CSV 第 " + (row + 1) + " 行下一年费年度与截止日须同时有效填写。");
                        // Value cannot be null here, because dueText is non-empty and ParseDate
                        // either returns a date or throws.
                        var due = ParseDate(dueText, row + 1).Value;
                        // A blank amount stays 0 with AmountKnown false, which tells an unknown
                        // amount apart from a real zero.
                        decimal amount = 0m;
                        if (amountText.Length > 0 && !decimal.TryParse(amountText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount))
                            throw new System.IO.InvalidDataException("CSV 第 " + (row + 1) + " 行应缴金额无效。");
                        // The due date must fall strictly after both the application date and the
                        // grant date. A due date equal to the grant date is rejected; one day
                        // later passes. Negative amounts are rejected too.
                        if (amount < 0m || (record.ApplicationDate.HasValue && due.Date <= record.ApplicationDate.Value.Date) || (record.GrantDate.HasValue && due.Date <= record.GrantDate.Value.Date))
                            throw new System.IO.InvalidDataException("CSV 第 " + (row + 1) + " 行年费截止日或金额与专利日期冲突。");
                        record.Fees.Add(new ProgramCore.FeeRecord { Kind = "payable", Source = "manual", FeeType = "年费", YearNo = year, DueDate = due.Date, Amount = amount, AmountKnown = amountText.Length > 0 });
                    }
                    result.Add(record);
                }
                return result;
            }

            public static void Export(string path, System.Collections.Generic.IEnumerable<ProgramCore.PatentRecord> patents)
            {
                if (string.IsNullOrWhiteSpace(path)) throw new System.ArgumentException("导出路径不能为空。", nameof(path));
                if (patents == null) throw new System.ArgumentNullException(nameof(patents));
                // Overwrites any existing file and writes UTF-8 with a byte-order mark.
                using (var writer = new System.IO.StreamWriter(path, false, new System.Text.UTF8Encoding(true)))
                {
                    WriteRow(writer, Header);
                    foreach (var record in patents)
                    {
                        if (record == null) continue;
                        // Only fees with Kind payable and Source manual count, compared
                        // case-insensitively. The earliest DueDate wins, and a record with no such
                        // fee gets blank fee cells.
                        var fee = (record.Fees ?? new System.Collections.Generic.List<ProgramCore.FeeRecord>()).Where(f => f != null && string.Equals(f.Kind, "payable", System.StringComparison.OrdinalIgnoreCase) && string.Equals(f.Source, "manual", System.StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.DueDate).FirstOrDefault();
                        // The amount cell stays blank unless PatentBilling.Known returns true for
                        // the fee. Numbers and dates use the invariant culture, so the output does
                        // not depend on the machine's locale.
                        WriteRow(writer, new[] { record.ApplicationNumber, record.Title, record.PatentType, record.Applicant, record.Owner, record.LegalStatus, DateText(record.ApplicationDate), DateText(record.GrantDate), record.Notes, fee == null ? "" : fee.YearNo.ToString(System.Globalization.CultureInfo.InvariantCulture), fee == null ? "" : DateText(fee.DueDate), fee == null || !ProgramCore.PatentBilling.Known(fee) ? "" : fee.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture), record.Inventors });
                    }
                }
            }
            private static string DateText(System.DateTime? value) { return value.HasValue ? value.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : ""; }
            private static System.DateTime? ParseDate(string value, int rowNumber)
            {
                if (string.IsNullOrWhiteSpace(value)) return null;
                System.DateTime result;
                // Tries the zh-CN culture first, then the invariant culture. Any time part is
                // dropped by .Date, and blank input gives null instead of an error.
                if (!System.DateTime.TryParse(value, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), System.Globalization.DateTimeStyles.None, out result) && !System.DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result)) throw new System.IO.InvalidDataException("CSV 第 " + rowNumber + " 行日期无效：" + value);
                return result.Date;
            }
            private static string Cell(System.Collections.Generic.IList<string> row, int index) { return index < 0 || index >= row.Count ? "" : row[index]; }
            private static int FindColumn(System.Collections.Generic.IDictionary<string, int> columns, params string[] names)
            {
                foreach (var name in names) { int index; if (columns.TryGetValue(name, out index)) return index; }
                return -1;
            }
            private static void WriteRow(System.IO.TextWriter writer, System.Collections.Generic.IEnumerable<string> values)
            {
                // Every value is quoted and inner quotes are doubled, so commas, quotes and line
                // breaks survive. A null value becomes an empty field.
                writer.WriteLine(string.Join(",", values.Select(value => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"")));
            }
            /// <summary>
            /// Splits text into rows of fields with a character state machine. quoted means the
            /// reader is inside a quoted field; afterClosingQuote means a closing quote was seen,
            /// and only whitespace may follow before the next comma or line break. For example,
            /// "a""b",c yields the fields a"b and c.
            /// </summary>
            private static System.Collections.Generic.List<System.Collections.Generic.List<string>> Parse(string text)
            {
                var rows = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
                var current = new System.Collections.Generic.List<string>();
                var field = new System.Text.StringBuilder();
                var quoted = false;
                var afterClosingQuote = false;
                for (var i = 0; i < text.Length; i++)
                {
                    var c = text[i];
                    if (quoted)
                    {
                        if (c == '"')
                        {
                            // A doubled quote inside quotes adds one literal quote, and the second
                            // quote is skipped.
                            if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else { quoted = false; afterClosingQuote = true; }
                        }
                        else field.Append(c);
                    }
                    else if (c == '"' && field.Length == 0 && !afterClosingQuote)
                    {
                        // A quote opens quoting only at the very start of a field. In ab"c the
                        // quote is kept as a literal character.
                        quoted = true;
                    }
                    else if (c == ',') { current.Add(field.ToString()); field.Clear(); afterClosingQuote = false; }
                    else if (c == '\r' || c == '\n')
                    {
                        current.Add(field.ToString()); field.Clear(); afterClosingQuote = false; rows.Add(current); current = new System.Collections.Generic.List<string>();
                        // CRLF counts as one line break, and a lone CR or LF also ends the row.
                        // Line breaks inside quotes never reach this branch, so they stay in the
                        // field.
                        if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    }
                    else
                    {
                        // Whitespace after a closing quote is dropped rather than appended.
                        if (afterClosingQuote && !char.IsWhiteSpace(c)) throw new System.IO.InvalidDataException("CSV 引号后存在无效字符。");
                        // A closing quote may be followed by whitespace only.
                        if (!afterClosingQuote) field.Append(c);
                    }
                }
                if (quoted) throw new System.IO.InvalidDataException("CSV 存在未闭合的引号。");
                // Adds the last row when the text has no trailing line break. After a trailing
                // break both the field and the row are empty, so no extra empty row is added.
                if (field.Length > 0 || current.Count > 0) { current.Add(field.ToString()); rows.Add(current); }
                return rows;
            }
        }
    }
}
