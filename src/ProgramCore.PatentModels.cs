/*
 * Defines the XML-serializable parts of a patent record and of the ledger's view layout, plus
 * PatentMetadata, which reads and writes record fields by string key. Write is the single path for
 * changing a field. It decides whether an official value may overwrite what is already there,
 * keeps the field's source in FieldSources, and appends a PatentChange when the text actually
 * changes. ApplyManualEdits compares an editor's baseline with the record's current values before
 * calling Write, so concurrent updates are detected instead of overwritten. Completeness and
 * Status summarize how many core fields are filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        /// <summary>
        /// Write keeps one row per field key. Source is the last writer whose value was applied, or
        /// unverified when an official value disagreed with an existing unsourced value, or empty
        /// before any write. OfficialValue holds the latest official value even when it was not
        /// applied.
        /// </summary>
        [Serializable]
        public sealed class PatentFieldSource
        {
            public string Field { get; set; }
            public string Source { get; set; }
            public string OfficialValue { get; set; }
            public DateTime UpdatedAtUtc { get; set; }
            /// <summary>
            /// Strings start empty rather than null, so the comparisons with "" in Write also hold
            /// for new rows and for elements missing from the XML.
            /// </summary>
            public PatentFieldSource() { this.Field = this.Source = this.OfficialValue = ""; }
        }

        /// <summary>
        /// A log entry that Write appends when a field's text changes. Before and After hold the
        /// strings Read returns, so dates appear as yyyy-MM-dd.
        /// </summary>
        [Serializable]
        public sealed class PatentChange
        {
            public DateTime AtUtc { get; set; }
            public string Field { get; set; }
            public string Before { get; set; }
            public string After { get; set; }
            public string Source { get; set; }
            public PatentChange() { this.Field = this.Before = this.After = this.Source = ""; }
        }

        [Serializable]
        public sealed class LedgerColumnLayout
        {
            public string Key { get; set; }
            public bool Visible { get; set; }
            public double Width { get; set; }
            public int Order { get; set; }
            /// <summary>
            /// A new column defaults to visible, 120 wide and order 0.
            /// </summary>
            public LedgerColumnLayout() { this.Key = ""; this.Visible = true; this.Width = 120; }
        }

        [Serializable]
        public sealed class LedgerViewSettings
        {
            public System.Collections.Generic.List<string> QuickFilterOrder { get; set; }
            public System.Collections.Generic.List<ProgramCore.LedgerColumnLayout> Columns { get; set; }
            public string SortKey { get; set; }
            public bool SortDescending { get; set; }
            public bool DetailOpen { get; set; }
            public bool DetailPinned { get; set; }
            public bool SingleClickDetail { get; set; }
            public double DetailWidth { get; set; }
            public string Density { get; set; }
            public double WindowWidth { get; set; }
            public double WindowHeight { get; set; }
            public bool WindowMaximized { get; set; }
            public bool IdentityColumnsSeparated { get; set; }
            public bool OwnerColumnDefaultApplied { get; set; }
            /// <summary>
            /// Only Columns and SortKey start non-null; QuickFilterOrder, Density and the other
            /// reference members start null.
            /// </summary>
            public LedgerViewSettings() { this.Columns = new System.Collections.Generic.List<ProgramCore.LedgerColumnLayout>(); this.SortKey = ""; }
        }

        [Serializable]
        public sealed class LedgerSavedFilter
        {
            public string Key { get; set; }
            public System.Collections.Generic.List<string> Values { get; set; }
        }

        [Serializable]
        public sealed partial class LedgerSavedView
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public System.Collections.Generic.List<ProgramCore.LedgerColumnLayout> Columns { get; set; }
            public string SortKey { get; set; }
            public bool SortDescending { get; set; }
            public string Density { get; set; }
            public bool FiltersCaptured { get; set; }
            public string SearchText { get; set; }
            public System.Collections.Generic.List<ProgramCore.LedgerSavedFilter> Filters { get; set; }
            public string QuickFilter { get; set; }
            public string TypeFilter { get; set; }
            public string OwnerFilter { get; set; }
            public string PaymentFilter { get; set; }
            public int FrozenColumnCount { get; set; }
            public LedgerSavedView()
            {
                // Each new view gets a fresh 32-hex-digit id. When XmlSerializer loads a view, the
                // stored Id replaces it.
                this.Id = Guid.NewGuid().ToString("N"); this.Name = ""; this.Columns = new System.Collections.Generic.List<ProgramCore.LedgerColumnLayout>();
                this.SortKey = ""; this.Density = "standard";
            }
            /// <summary>
            /// Returning Name means a list control with no item template shows the view's name.
            /// </summary>
            public override string ToString() { return this.Name; }
        }

        public static partial class PatentMetadata
        {
            /// <summary>
            /// The fourteen keys that Read and Write understand. Any other key makes Read throw.
            /// </summary>
            public static readonly string[] Fields = { "Title", "PatentType", "Applicant", "Inventors", "Owner", "LegalStatus", "ApplicationDate", "GrantDate", "PublicationNumber", "GrantPublicationNumber", "Agency", "Agent", "CaseStatus", "Notes" };
            public static string Read(ProgramCore.PatentRecord p, string key)
            {
                switch (key)
                {
                    case "Title": return p.Title ?? "";
                    case "PatentType": return p.PatentType ?? "";
                    case "Applicant": return p.Applicant ?? "";
                    case "Inventors": return p.Inventors ?? "";
                    case "Owner": return p.Owner ?? "";
                    case "LegalStatus": return p.LegalStatus ?? "";
                    // Dates are formatted as yyyy-MM-dd, the same format Write parses, so reading
                    // a date and writing it back round-trips.
                    case "ApplicationDate": return p.ApplicationDate.HasValue ? p.ApplicationDate.Value.ToString("yyyy-MM-dd") : "";
                    case "GrantDate": return p.GrantDate.HasValue ? p.GrantDate.Value.ToString("yyyy-MM-dd") : "";
                    case "PublicationNumber": return p.PublicationNumber ?? "";
                    case "GrantPublicationNumber": return p.GrantPublicationNumber ?? "";
                    case "Agency": return p.Agency ?? "";
                    case "Agent": return p.Agent ?? "";
                    case "CaseStatus": return p.CaseStatus ?? "";
                    case "Notes": return p.Notes ?? "";
                    default: throw new System.ArgumentException("未知资料字段。", "key");
                }
            }

            /// <summary>
            /// requested and baseline map field keys to the editor's new text and original text.
            /// Every requested key must also be in baseline, or the indexer throws
            /// KeyNotFoundException.
            /// </summary>
            public static void ApplyManualEdits(ProgramCore.PatentRecord target, string originalNumber, string requestedNumber, System.Collections.Generic.IDictionary<string, string> baseline, System.Collections.Generic.IDictionary<string, string> requested)
            {
                // The application number never changes here. Both the requested number and the
                // record's current number must normalize to the number the editor started from.
                if (ProgramCore.PatentStore.NormalizeApplicationNumber(requestedNumber) != ProgramCore.PatentStore.NormalizeApplicationNumber(originalNumber) ||
                    ProgramCore.PatentStore.NormalizeApplicationNumber(target.ApplicationNumber) != ProgramCore.PatentStore.NormalizeApplicationNumber(originalNumber))
                    throw new System.InvalidOperationException("已有专利的申请号不能直接更换；请添加正确号码，核实后再处理原记录。");
                var changedKeys = requested.Where(pair => baseline[pair.Key] != pair.Value).ToList();
                foreach (var pair in changedKeys)
                {
                    var current = Read(target, pair.Key);
                    // The conflict check covers every changed field before anything is written, so
                    // a stale editor changes nothing. A field conflicts only when its current
                    // value is neither the baseline nor the requested value. For example, with
                    // baseline A and request B, a record now holding C throws, while a record
                    // already holding B is accepted and left alone.
                    if (current != baseline[pair.Key] && current != pair.Value)
                        throw new System.InvalidOperationException("资料已被其他窗口或后台更新，请重新打开编辑窗口后修改；本次未覆盖新资料。");
                }
                foreach (var pair in changedKeys)
                {
                    // Fields are written with source manual, which Write then protects from later
                    // official values.
                    if (Read(target, pair.Key) != pair.Value) Write(target, pair.Key, pair.Value, "manual");
                }
            }

            /// <summary>
            /// Trims the value and makes sure a source row exists for the key. Official input then
            /// goes through the precedence checks below; other sources skip them. The date-format
            /// check applies to every source.
            /// </summary>
            public static void Write(ProgramCore.PatentRecord p, string key, string value, string source)
            {
                value = (value ?? "").Trim();
                var before = Read(p, key);
                if (p.FieldSources == null) p.FieldSources = new System.Collections.Generic.List<ProgramCore.PatentFieldSource>();
                if (p.Changes == null) p.Changes = new System.Collections.Generic.List<ProgramCore.PatentChange>();
                var source_row = p.FieldSources.FirstOrDefault(s => s.Field == key);
                if (source_row == null) { source_row = new ProgramCore.PatentFieldSource { Field = key }; p.FieldSources.Add(source_row); }
                if (source == "official")
                {
                    // The latest official value is stored even when the checks below stop it from
                    // being applied.
                    source_row.OfficialValue = value;
                    // A field entered manually is never overwritten by official data.
                    if (source_row.Source == "manual") return;
                    // A value that existed before any source was recorded is treated as user data.
                    // A differing official value marks it unverified and leaves it as it is, while
                    // an equal value falls through and is stamped official. For example, Title A
                    // with no source, then official B: Title stays A and Source becomes
                    // unverified.
                    if (source_row.Source == "manual" || (source_row.Source == "" && before.Length > 0))
                    {
                        if (before != value) { if (source_row.Source == "") source_row.Source = "unverified"; return; }
                    }
                    // Keep an existing unverified value when confirmation fails or a
                    // reader does not expose that field. A blank official value cannot
                    // erase a user-entered or previously trusted field.
                    if (source_row.Source == "unverified" && before.Length > 0 && before != value) return;
                    // A blank official value is ignored.
                    if (value.Length == 0) return;
                }
                DateTime parsedDate;
                // A date that is not exactly yyyy-MM-dd is dropped without an error. The source
                // row created above stays in the list, and for official input its OfficialValue is
                // already stored.
                if ((key == "ApplicationDate" || key == "GrantDate") && value.Length > 0 &&
                    !DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate))
                    return;
                switch (key)
                {
                    case "Title": p.Title = value; break;
                    case "PatentType": p.PatentType = value; break;
                    case "Applicant": p.Applicant = value; break;
                    case "Inventors": p.Inventors = value; break;
                    case "Owner": p.Owner = value; break;
                    case "LegalStatus": p.LegalStatus = value; break;
                    case "ApplicationDate": p.ApplicationDate = value.Length == 0 ? (DateTime?)null : DateTime.ParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); break;
                    case "GrantDate": p.GrantDate = value.Length == 0 ? (DateTime?)null : DateTime.ParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); break;
                    case "PublicationNumber": p.PublicationNumber = value; break;
                    case "GrantPublicationNumber": p.GrantPublicationNumber = value; break;
                    case "Agency": p.Agency = value; break;
                    case "Agent": p.Agent = value; break;
                    case "CaseStatus": p.CaseStatus = value; break;
                    case "Notes": p.Notes = value; break;
                }
                // Source and timestamp are refreshed even when the value is unchanged. So an
                // official value equal to an unverified field promotes it to official without
                // adding a change entry.
                source_row.Source = source; source_row.UpdatedAtUtc = DateTime.UtcNow;
                if (before != value) p.Changes.Add(new ProgramCore.PatentChange { AtUtc = DateTime.UtcNow, Field = key, Before = before, After = value, Source = source });
            }
            public static int Completeness(ProgramCore.PatentRecord p)
            {
                // Counts how many of seven core fields are filled; Status treats 7 as complete.
                return new[] { "Title", "PatentType", "Applicant", "Owner", "LegalStatus", "ApplicationDate", "GrantDate" }.Count(k => Read(p, k).Length > 0);
            }
            public static string Status(ProgramCore.PatentRecord p)
            {
                // Fetch state is reported before completeness: queued or loading first, then
                // failed. The stored BasicInfoError appears only when no core field is filled.
                if (p.BasicInfoStatus == "queued" || p.BasicInfoStatus == "loading") return "正在获取专利资料";
                if (p.BasicInfoStatus == "failed") return "已添加专利，资料获取失败，可稍后重试";
                if (Completeness(p) == 7) return "资料已补齐";
                if (Completeness(p) > 0) return "已获取部分资料，剩余信息待补充";
                if (!string.IsNullOrWhiteSpace(p.BasicInfoError)) return p.BasicInfoError;
                return "资料待补充";
            }
        }
    }
}
