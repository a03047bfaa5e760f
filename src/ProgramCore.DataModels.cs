/*
 * Ledger-side model types that the fee mapping, the calculator and the window share: the official
 * annual-year assessment, receipt notice and late-fee tier stored on each PatentRecord (public,
 * parameterless, XmlSerializer-friendly), the fee-mapping and basic-info results, the pasted-batch
 * scan, the keyed fee pair used by the grid's delegate slots, the diagnostic event page, and the
 * exception ReadBounded throws for an oversized response.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        /// <summary>
        /// One annual year as the office reports it. Status is "official_paid" when the paid
        /// section shows the year, "payment_observed" when only a receipt notice does, and
        /// "partial_or_adjusted" once a partial reply disputes it.
        /// </summary>
        [Serializable]
        public sealed class CnipaYearAssessment
        {
            public int YearNo { get; set; }
            public string Status { get; set; }
            public decimal PaidAmount { get; set; }
            public decimal? PayableAmount { get; set; }
            public CnipaYearAssessment() { Status = ""; }
        }

        /// <summary>One receipt notice (收据发文) from the office; YearNo is 0 when the row names no year.</summary>
        [Serializable]
        public sealed class CnipaReceiptNotice
        {
            public string ReceiptNumber { get; set; }
            public string FeeType { get; set; }
            public int YearNo { get; set; }
            public decimal? Amount { get; set; }
            public DateTime? PaymentDate { get; set; }
            public DateTime? IssuedAt { get; set; }
            public CnipaReceiptNotice() { ReceiptNumber = ""; FeeType = ""; }
        }

        /// <summary>
        /// One late-fee period: paying between PeriodStart and PeriodEnd (both inclusive) costs
        /// AnnualBaseAmount + PenaltyAmount = TotalAmount. YearNo 0 means the tier names no year.
        /// </summary>
        [Serializable]
        public sealed class CnipaPenaltyTier
        {
            public DateTime PeriodStart { get; set; }
            public DateTime PeriodEnd { get; set; }
            public decimal AnnualBaseAmount { get; set; }
            public decimal PenaltyAmount { get; set; }
            public decimal TotalAmount { get; set; }
            public int YearNo { get; set; }
        }

        /// <summary>
        /// The fee reply mapped onto ledger values. CanCommit false means nothing may be written;
        /// Complete false means the reply may only fill gaps.
        /// </summary>
        public sealed class CnipaFeeMapResult
        {
            public string ApplicationNumber { get; internal set; }
            public bool CanCommit { get; internal set; }
            public bool Complete { get; internal set; }
            public List<string> Issues { get; private set; }
            public List<FeeRecord> OfficialFees { get; private set; }
            public List<CnipaYearAssessment> AnnualYears { get; private set; }
            public List<CnipaReceiptNotice> ReceiptNotices { get; private set; }
            public List<CnipaPenaltyTier> PenaltyTiers { get; private set; }
            internal CnipaFeeMapResult()
            {
                ApplicationNumber = "";
                Issues = new List<string>();
                OfficialFees = new List<FeeRecord>();
                AnnualYears = new List<CnipaYearAssessment>();
                ReceiptNotices = new List<CnipaReceiptNotice>();
                PenaltyTiers = new List<CnipaPenaltyTier>();
            }
        }

        /// <summary>
        /// Basic information read from one reply. Fields are keyed by PatentMetadata field names;
        /// the *Checked flags tell Apply which checks to stamp even when no value came back.
        /// </summary>
        public sealed class CnipaBasicInfoResult
        {
            public string Number { get; set; }
            public bool Success { get; set; }
            public string Error { get; set; }
            public IDictionary<string, string> Fields { get; private set; }
            public bool GrantDateChecked { get; set; }
            public bool InventorsChecked { get; set; }
            public bool PartyInfoChecked { get; set; }
            public bool ApplicantUnresolved { get; set; }
            public CnipaBasicInfoResult()
            {
                Number = ""; Error = "";
                Fields = new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        /// <summary>Pasted application numbers: the distinct normalized ones, the refused lines, and in-paste repeats.</summary>
        internal sealed class BatchNumberScan
        {
            public List<string> Numbers { get; private set; }
            public List<string> InvalidLines { get; private set; }
            public int Duplicates { get; set; }
            public BatchNumberScan()
            {
                Numbers = new List<string>();
                InvalidLines = new List<string>();
            }
        }

        /// <summary>A value paired with the key it is grouped or de-duplicated by.</summary>
        public sealed class KeyedRecord<TKey, TValue>
        {
            public TKey Key { get; private set; }
            public TValue Value { get; private set; }
            public KeyedRecord(TKey key, TValue value) { Key = key; Value = value; }
        }

        /// <summary>One filtered page of diagnostic events and its text preview.</summary>
        internal sealed class EventLogPage<TItems, TPreview>
        {
            public TItems Items { get; private set; }
            public TPreview Preview { get; private set; }
            public EventLogPage(TItems items, TPreview preview) { Items = items; Preview = preview; }
        }

        /// <summary>Thrown when an official response exceeds the size limit.</summary>
        public sealed class ResponseTooLargeException : IOException
        {
            public ResponseTooLargeException(string message) : base(message) { }
        }
    }
}
