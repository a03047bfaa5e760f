/*
 * Works out one patent's annual-fee billing state and fetches its fee records from the official
 * online service. PatentBilling.Evaluate takes a risk result from PatentRiskCalculator and stops
 * early for terminated or pre-grant patents. Otherwise it works out paid status, late charge and
 * total, then the flags, and picks a status from an ordered cascade where the first match wins.
 * CnipaClient.Query checks the application number and login inputs, posts one JSON request with a
 * bearer token, a userType header and cookies, and records each failure on a CnipaFeeQueryResult
 * whose QueryStage moves from auth to request to http. QueryAsync only runs Query on the thread
 * pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed class PatentBilling
        {
            /// <summary>
            /// Returns a non-empty status text only for a verified invention patent whose case has
            /// no fee timeline yet. Any grant date, grant publication number, numbered or
            /// annual-fee record, or official year assessment yields "". The official source for
            /// CaseStatus must also match the stored value, and the status must be one of the four
            /// listed cases.
            /// </summary>
            public static string PreGrantStatus(PatentRecord p)
            {
                if (p == null)
                    return "";
                // A grant date alone is enough to make this true, so a granted patent never gets a
                // pre-grant status, whatever its case status says.
                bool hasFeeTimeline =
                    p.GrantDate.HasValue ||
                    !string.IsNullOrWhiteSpace(p.GrantPublicationNumber) ||
                    (p.Fees ?? new List<FeeRecord>()).Any(f => f != null && (f.YearNo > 0 || (f.FeeType ?? "").Contains("年费"))) ||
                    (p.OfficialAnnualYears ?? new List<CnipaYearAssessment>()).Any(y => y != null);
                // An unverified record always yields "", so a stale local case status cannot hide
                // fee duties.
                if (!p.BasicInfoVerifiedAtUtc.HasValue || hasFeeTimeline)
                    return "";
                // Requiring OfficialValue to equal CaseStatus ignores a case status that was
                // edited locally after the official value was captured.
                bool explicitState =
                    p.PatentType == "发明" &&
                    (p.FieldSources ?? new List<PatentFieldSource>()).Any(s =>
                        s != null && s.Field == "CaseStatus" && s.Source == "official" && s.OfficialValue == p.CaseStatus);
                if (!explicitState)
                    return "";
                switch (p.CaseStatus)
                {
                    case "驳回失效": return "申请已驳回，无需缴年费";
                    case "驳回等复审请求": return "驳回待复审，尚无年费";
                    case "等待实审提案": return "尚未授权，暂无需缴年费";
                    case "撤回专利申请": return "申请已撤回，无需缴年费";
                    default: return "";
                }
            }

            /// <summary>
            /// True only after basic info is verified and an official field source exists for
            /// LegalStatus while the record's legal status is the terminated value, or for
            /// CaseStatus while the case status is the unpaid-fee termination value. The record's
            /// own field is compared, not the source's OfficialValue.
            /// </summary>
            public static bool IsTerminated(PatentRecord p)
            {
                if (!p.BasicInfoVerifiedAtUtc.HasValue)
                    return false;
                return (p.FieldSources ?? new List<PatentFieldSource>()).Any(s =>
                    s.Source == "official" &&
                    ((s.Field == "LegalStatus" && p.LegalStatus == "专利权终止") ||
                     (s.Field == "CaseStatus" && p.CaseStatus == "未缴年费终止失效")));
            }

            /// <summary>
            /// Always set by Evaluate, even when the patent is terminated or pre-grant, so callers
            /// keep the calculator's view.
            /// </summary>
            public RiskResult Risk { get; private set; }
            public decimal? Annual { get; private set; }
            /// <summary>
            /// Null means the late charge could not be settled from official data. That keeps Total
            /// null and marks the item for review.
            /// </summary>
            public decimal? Penalty { get; private set; }
            public decimal? Total { get; private set; }
            /// <summary>
            /// Starts as the to-be-verified text. It changes only when a terminated, pre-grant,
            /// paid or penalty branch settles the basis.
            /// </summary>
            public string PenaltyBasis { get; private set; }
            public string Status { get; private set; }
            public bool OfficialPaid { get; private set; }
            public bool CurrentPeriodPaid { get; private set; }
            public bool NeedsReview { get; private set; }
            public bool ActivePayable { get; private set; }
            /// <summary>
            /// Evaluate sets one of muted, neutral, upcoming, paid, danger or urgent.
            /// </summary>
            public string Severity { get; private set; }

            /// <summary>
            /// Uses AmountKnown when it is set. Otherwise an amount counts as known only when it is
            /// above zero, so a null AmountKnown with Amount 0 gives false.
            /// </summary>
            public static bool Known(FeeRecord fee)
            {
                return fee != null && (fee.AmountKnown ?? fee.Amount > 0);
            }

            /// <summary>
            /// Checks termination before pre-grant, so a terminated patent never shows a pre-grant
            /// text. Both early returns leave Annual, Penalty and Total null and the flags false.
            /// </summary>
            public static PatentBilling Evaluate(PatentRecord p, DateTime today, RiskSettings settings)
            {
                // The calculator gets the caller's settings as passed, possibly null. Defaults are
                // filled in only afterwards for the WatchDays check.
                var item = new PatentBilling
                {
                    Risk = PatentRiskCalculator.Evaluate(p, today, settings),
                    PenaltyBasis = "待核实"
                };
                if (IsTerminated(p))
                {
                    item.Status = "专利权失效";
                    item.Severity = "muted";
                    item.PenaltyBasis = "官网法律状态已终止";
                    return item;
                }
                var preGranted = PreGrantStatus(p);
                if (preGranted.Length > 0)
                {
                    // An archived record keeps the archived text even when it is also pre-grant.
                    item.Status = p.IsArchived ? "已归档" : preGranted;
                    item.Severity = "muted";
                    item.PenaltyBasis = "官网案件状态尚未进入授权年费阶段";
                    return item;
                }
                RiskResult risk = item.Risk;
                settings = settings ?? new RiskSettings();
                // CurrentPeriodPaid looks at the year the patent is in now. OfficialPaid looks at
                // the year the risk result bills, which may be a later year.
                int currentYear = PatentRiskCalculator.CurrentAnnualYear(p, today);
                item.CurrentPeriodPaid = currentYear > 0 &&
                    PatentRiskCalculator.IsOfficiallyConfirmedYear(p, currentYear);
                item.Annual = risk.Amount;
                item.OfficialPaid = risk.YearNo > 0 &&
                    PatentRiskCalculator.IsOfficiallyConfirmedYear(p, risk.YearNo);
                // An official assessment for the billed year with some money paid but no
                // confirmation counts as partial payment. Annual is then cleared, so Total stays
                // null and the item needs review.
                bool partiallyPaid = !item.OfficialPaid && (p.OfficialAnnualYears ?? new List<CnipaYearAssessment>())
                    .Any(y => y.YearNo == risk.YearNo && y.PaidAmount > 0);
                if (partiallyPaid)
                    item.Annual = null;
                if (item.OfficialPaid)
                {
                    item.Penalty = 0;
                    item.PenaltyBasis = "本期官网确认已缴";
                }
                else if (risk.YearNo > 0 && risk.DueDate.HasValue)
                {
                    // Null tiers are dropped first, so the checks below can read tier fields
                    // directly.
                    var penaltyTiers = (p.OfficialPenaltyTiers ?? new List<CnipaPenaltyTier>())
                        .Where(t => t != null).ToList();
                    var currentTiers = penaltyTiers.Where(t =>
                        t.YearNo == risk.YearNo && t.PeriodStart.Date <= today.Date && t.PeriodEnd.Date >= today.Date).ToList();
                    // The official penalty is used only when exactly one tier for the billed year
                    // covers today, its base amount equals the annual fee, and no tier with YearNo
                    // 0 covers today. With two overlapping tiers the charge stays undetermined.
                    if (currentTiers.Count == 1 && item.Annual.HasValue &&
                        currentTiers[0].AnnualBaseAmount == item.Annual.Value &&
                        !penaltyTiers.Any(t => t.YearNo == 0 && t.PeriodStart.Date <= today.Date && t.PeriodEnd.Date >= today.Date))
                    {
                        item.Penalty = currentTiers[0].PenaltyAmount;
                        item.PenaltyBasis = "官网当前档位";
                    }
                    else if (risk.Basis == "official_payable" && p.LastVerifiedAtUtc.HasValue &&
                        string.IsNullOrWhiteSpace(p.LastQueryError) && today.Date <= risk.DueDate.Value.Date &&
                        !penaltyTiers.Any(t => t.YearNo == 0 || t.YearNo == risk.YearNo))
                    {
                        item.Penalty = 0;
                        item.PenaltyBasis = "官网期限内，未见补缴档位";
                    }
                }
                // The sum is formed only when both parts are known and the addition cannot exceed
                // decimal.MaxValue. Otherwise Total stays null.
                item.Total = item.Annual.HasValue && item.Penalty.HasValue && item.Annual.Value <=
                    decimal.MaxValue - item.Penalty.Value
                    ? item.Annual.Value + item.Penalty.Value : (decimal?)null;
                // "add" marks that the billed year is the next one and is not yet near. Example:
                // current year 5 is officially confirmed, risk.YearNo is 6, DaysRemaining is 200
                // and WatchDays is 90, so add is true. With DaysRemaining 60 it is false and the
                // year-6 fee is treated as active.
                bool add = currentYear > 0 && risk.YearNo > currentYear && item.CurrentPeriodPaid &&
                    risk.DaysRemaining > settings.WatchDays && !partiallyPaid && !(item.Penalty.GetValueOrDefault() > 0);
                // A user decision to stop renewing, a manual payment mark or an upcoming next
                // period all keep the item out of the active payable set.
                item.ActivePayable = !p.IsArchived && risk.Level != "stopped" && !item.OfficialPaid && !add &&
                    risk.PaymentStatus != "manual_paid";
                // A query error always forces review unless archived. Otherwise review is needed
                // when the billed period is neither paid nor upcoming and the annual fee, due date
                // or penalty is unknown, or the calculator reports unverified history.
                item.NeedsReview = !p.IsArchived && (!string.IsNullOrWhiteSpace(p.LastQueryError) ||
                    (!item.OfficialPaid && !add && (!item.Annual.HasValue || !risk.DueDate.HasValue ||
                    !item.Penalty.HasValue || risk.HasUnverifiedHistory || !string.IsNullOrWhiteSpace(p.LastQueryError))));
                item.Severity = "neutral";
                // Order matters: archive, user stop, query error, upcoming, official payment,
                // manual payment, partial payment and missing due date each take priority over the
                // deadline-based texts below.
                if (p.IsArchived) item.Status = "已归档";
                else if (risk.Level == "stopped") item.Status = "用户决定不续费";
                else if (!string.IsNullOrWhiteSpace(p.LastQueryError)) { item.Status = "官网数据异常"; item.Severity = "muted"; }
                else if (add) { item.Status = "下期待缴"; item.Severity = "upcoming"; }
                else if (item.OfficialPaid) { item.Status = "本期官网确认已缴"; item.Severity = "paid"; }
                else if (risk.PaymentStatus == "manual_paid") item.Status = "本期人工已付，待官网核实";
                else if (partiallyPaid) item.Status = "部分缴纳或补缴金额待核实";
                else if (!risk.DueDate.HasValue) item.Status = "本期待核实";
                else if (risk.DaysRemaining < 0)
                {
                    item.Severity = "danger";
                    // Past the due date, the first six months give the late-fee risk text when a
                    // positive penalty is known, otherwise the past-normal-deadline text. Example:
                    // three months overdue with Penalty 0 gives the latter. After six months the
                    // text asks to check the legal status.
                    item.Status = today.Date <= risk.DueDate.Value.Date.AddMonths(6)
                        ? (item.Penalty.GetValueOrDefault() > 0
                        ? "补缴及滞纳金风险" : "已过正常缴费截止日") : "严重逾期，需核实法律状态";
                }
                else if (item.Penalty.GetValueOrDefault() > 0) { item.Status = "补缴及滞纳金风险"; item.Severity = "danger"; }
                else if (risk.DaysRemaining <= 30) { item.Status = "临近截止日"; item.Severity = "urgent"; }
                else item.Status = currentYear > 0 && risk.YearNo > currentYear && item.CurrentPeriodPaid
                    ? "下期待缴" : "本期待缴";
                // The predicted suffix is added after any status except upcoming or officially
                // paid, archived and user-stopped texts included.
                if (risk.Basis == "predicted" && !add && !item.OfficialPaid) item.Status += "（预计）";
                return item;
            }
        }

        public sealed class CnipaFeeQueryResult
        {
            /// <summary>
            /// All four record lists start as empty read-only lists, so readers see no nulls unless
            /// a list is replaced. RequestEvents is not set here.
            /// </summary>
            internal CnipaFeeQueryResult()
            {
                PaidRecordsJson = new List<string>().AsReadOnly();
                PayableRecordsJson = new List<string>().AsReadOnly();
                PenaltyRecordsJson = new List<string>().AsReadOnly();
                ReceiptNoticeRecordsJson = new List<string>().AsReadOnly();
            }

            public bool Success { get; internal set; }
            public CnipaQueryFailureKind FailureKind { get; internal set; }
            public string Message { get; internal set; }
            public string ApplicationNumber { get; internal set; }
            public bool CacheOnly { get; internal set; }
            public bool DataApplied { get; internal set; }
            public bool PartialInformation { get; internal set; }
            public bool ConfirmedTerminated { get; internal set; }
            public bool ConfirmedPreGrant { get; internal set; }
            public bool DeferredForPause { get; internal set; }
            public bool AmbiguousRequest { get; internal set; }
            public bool FeeDataPartial { get; internal set; }
            public bool FeeMappingFailed { get; internal set; }
            public List<OfficialQueryDiagnosticEvent> RequestEvents { get; internal set; }
            public DateTime QueriedAtUtc { get; internal set; }
            public int? HttpStatusCode { get; internal set; }
            public int? ServiceCode { get; internal set; }
            public int? RetryAfterSeconds { get; internal set; }
            public string BrowserState { get; internal set; }
            public string LoginRecoveryState { get; internal set; }
            public string QueryStage { get; internal set; }
            public string ResponseType { get; internal set; }
            public bool? AuthenticationPresent { get; internal set; }
            public bool? AuthenticationRefreshed { get; internal set; }
            public bool? TokenMatchesPage { get; internal set; }
            public bool? DynamicParameterPresent { get; internal set; }
            public bool? DynamicHeaderPresent { get; internal set; }
            public bool HasPaidSection { get; internal set; }
            public bool HasPayableSection { get; internal set; }
            public bool HasPenaltySection { get; internal set; }
            public bool HasReceiptNoticeSection { get; internal set; }
            public bool HasReceiptNoticeList { get; internal set; }
            /// <summary>
            /// True only when all four section flags and the receipt-notice list flag are set,
            /// which makes five checks.
            /// </summary>
            public bool HasAllFourSections
            {
                get
                {
                    return HasPaidSection && HasPayableSection &&
                        HasPenaltySection && HasReceiptNoticeSection &&
                        HasReceiptNoticeList;
                }
            }

            public string PaidSectionJson { get; internal set; }
            public string PayableSectionJson { get; internal set; }
            public string PenaltySectionJson { get; internal set; }
            public string ReceiptNoticeSectionJson { get; internal set; }
            public IList<string> PaidRecordsJson { get; internal set; }
            public IList<string> PayableRecordsJson { get; internal set; }
            public IList<string> PenaltyRecordsJson { get; internal set; }
            public IList<string> ReceiptNoticeRecordsJson { get; internal set; }
        }

        public sealed partial class CnipaClient
        {
            private const string FeeUrl =
                "https://cpquery.cponline.cnipa.gov.cn/api/view/gn/fyxx";
            /// <summary>
            /// 4 × 1024 × 1024 = 4,194,304 bytes.
            /// </summary>
            private const int MaxResponseBytes = 4 * 1024 * 1024;
            /// <summary>
            /// 20,000 ms equals the 20-second default passed by the short overloads.
            /// </summary>
            private const int TimeoutMilliseconds = 20000;

            /// <summary>
            /// Accepts an optional sign, digits, an optional fraction and an optional exponent, and
            /// succeeds only when the value is a whole number that fits in a long. Example:
            /// "12.50e1" gives digits "1250" and scale 2 − 1 = 1. The dropped last digit is '0', so
            /// the value is 125.
            /// </summary>
            internal static bool TryParseInt64Value(string text, out long value)
            {
                value = 0;
                Match decimalMatch = Regex.Match(
                    text ?? "",
                    @"^([+-]?)([0-9]+)(?:\.([0-9]+))?(?:[eE]([+-]?[0-9]+))?$");
                if (!decimalMatch.Success)
                    return false;

                // Leading zeros are trimmed so the length checks count significant digits. All
                // zeros, such as "-0.00", return true with value 0.
                string digits = (decimalMatch.Groups[2].Value +
                    decimalMatch.Groups[3].Value).TrimStart('0');
                if (digits.Length == 0)
                    return true;
                int exponent = 0;
                if (decimalMatch.Groups[4].Success &&
                    !int.TryParse(
                        decimalMatch.Groups[4].Value,
                        NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture,
                        out exponent))
                    return false;
                // Scale counts the digits still behind the decimal point. It is a long, so
                // fraction length minus a very large exponent cannot overflow.
                long scale = (long)decimalMatch.Groups[3].Value.Length -
                    exponent;
                if (scale > 0)
                {
                    // A nonzero digit string whose length is at most the scale has a nonzero
                    // fraction. Example: "0.5" gives digits "5" with scale 1, so it fails.
                    if (scale >= digits.Length)
                        return false;
                    int boundary = digits.Length - (int)scale;
                    for (int index = boundary; index < digits.Length; index++)
                    {
                        if (digits[index] != '0')
                            return false;
                    }
                    digits = digits.Substring(0, boundary);
                }
                else if (scale < 0)
                {
                    // The check keeps the padded length within 19 digits, which also keeps the
                    // cast of −scale small. Example: "1e3" pads "1" to "1000".
                    if (digits.Length - scale > 19)
                        return false;
                    digits += new string('0', (int)-scale);
                }
                // Long has at most 19 digits. Values with 19 digits beyond its range are rejected
                // by long.TryParse.
                if (digits.Length > 19)
                    return false;
                return long.TryParse(
                    decimalMatch.Groups[1].Value + digits,
                    NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,
                    out value);
            }

            /// <summary>
            /// Goes through the long parser and then rejects values outside the int range, leaving
            /// value 0 on failure.
            /// </summary>
            internal static bool TryParseInt32Value(string text, out int value)
            {
                value = 0;
                long wide;
                if (!TryParseInt64Value(text, out wide) ||
                    wide < int.MinValue || wide > int.MaxValue)
                    return false;
                value = (int)wide;
                return true;
            }

            public Task<CnipaFeeQueryResult> QueryAsync(
                string applicationNumber,
                string bearerToken,
                string userType,
                CookieContainer cookies,
                CancellationToken cancellationToken)
            {
                return QueryAsync(
                    applicationNumber,
                    bearerToken,
                    userType,
                    cookies,
                    cancellationToken,
                    20);
            }

            public Task<CnipaFeeQueryResult> QueryAsync(
                string applicationNumber,
                string bearerToken,
                string userType,
                CookieContainer cookies,
                CancellationToken cancellationToken,
                int timeoutSeconds,
                Action beforeHttpSend = null)
            {
                // Runs the blocking Query on the thread pool. Cancellation works through the token
                // handled inside Query, not through Task.Run.
                return Task.Run<CnipaFeeQueryResult>(delegate
                {
                    return Query(
                        applicationNumber,
                        bearerToken,
                        userType,
                        cookies,
                        cancellationToken,
                        timeoutSeconds,
                        beforeHttpSend);
                });
            }

            public CnipaFeeQueryResult Query(
                string applicationNumber,
                string bearerToken,
                string userType,
                CookieContainer cookies,
                CancellationToken cancellationToken)
            {
                return Query(
                    applicationNumber,
                    bearerToken,
                    userType,
                    cookies,
                    cancellationToken,
                    20);
            }

            public CnipaFeeQueryResult Query(
                string applicationNumber,
                string bearerToken,
                string userType,
                CookieContainer cookies,
                CancellationToken cancellationToken,
                int timeoutSeconds,
                Action beforeHttpSend = null)
            {
                var result = new CnipaFeeQueryResult
                {
                    QueriedAtUtc = DateTime.UtcNow,
                    FailureKind = CnipaQueryFailureKind.None,
                    QueryStage = "auth",
                    ResponseType = "unknown"
                };
                // A number that cannot be normalized fails before any network use, and
                // ApplicationNumber is then null on the result.
                string normalized = NormalizeApplicationNumber(applicationNumber);
                result.ApplicationNumber = normalized;
                if (normalized == null)
                    return Fail(
                        result,
                        CnipaQueryFailureKind.InvalidApplicationNumber,
                        "申请号格式无法识别");

                string token = NormalizeToken(bearerToken);
                // The userType value goes into a request header, so it must pass IsSafeHeaderValue
                // with a 64-character limit before any request is built.
                if (token == null || string.IsNullOrWhiteSpace(userType) ||
                    !IsSafeHeaderValue(userType, 64))
                    return Fail(
                        result,
                        CnipaQueryFailureKind.MissingAuthentication,
                        "本次会话缺少有效登录信息");
                result.AuthenticationPresent = true;
                result.AuthenticationRefreshed = false;
                // The token is checked once before sending. Later cancellation aborts the request
                // through the registration below.
                if (cancellationToken.IsCancellationRequested)
                    return Fail(result, CnipaQueryFailureKind.Cancelled, "查询已取消");
                try
                {
                    result.QueryStage = "request";
                    var request = (HttpWebRequest)WebRequest.Create(FeeUrl);
                    request.Method = "POST";
                    request.ContentType = "application/json;charset=utf-8";
                    request.Accept = "application/json, text/plain, */*";
                    request.Headers[HttpRequestHeader.Authorization] =
                        "Bearer " + token;
                    request.Headers["userType"] = userType ?? string.Empty;
                    request.CookieContainer = cookies ?? new CookieContainer();
                    // Redirects are not followed. A redirect status therefore comes back as a
                    // non-200 response and is passed to FailForHttpStatus.
                    request.AllowAutoRedirect = false;
                    request.AutomaticDecompression =
                        DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    // The timeout is clamped to 5–120 seconds: 2 gives 5,000 ms, 20 gives 20,000
                    // ms and 300 gives 120,000 ms. It applies to both connecting and reading.
                    int milliseconds = Math.Max(
                        5,
                        Math.Min(120, timeoutSeconds)) * 1000;
                    request.Timeout = milliseconds;
                    request.ReadWriteTimeout = milliseconds;
                    // The body carries the normalized application number as the service's only
                    // field.
                    byte[] body = Encoding.UTF8.GetBytes(
                        "{\"zhuanlisqh\":\"" + normalized + "\"}");
                    request.ContentLength = body.Length;
                    // Aborting on cancellation makes the blocking calls throw WebException. The
                    // catch then checks the token first and reports Cancelled rather than a
                    // network error.
                    using (var cancellationRegistration =
                        cancellationToken.Register(delegate
                        {
                            request.Abort();
                        }))
                    {
                        // The callback runs after the request is fully set up and right before the
                        // body is sent, inside the cancellation scope.
                        if (beforeHttpSend != null)
                            beforeHttpSend();
                        using (Stream requestStream = request.GetRequestStream())
                        {
                            requestStream.Write(body, 0, body.Length);
                        }
                        using (var response = (HttpWebResponse)request.GetResponse())
                        {
                            result.HttpStatusCode = (int)response.StatusCode;
                            result.RetryAfterSeconds = ParseRetryAfter(
                                response.Headers["Retry-After"]);
                            result.ResponseType =
                                ClassifyContentType(response.ContentType);
                            result.QueryStage = "http";
                            if ((int)response.StatusCode != 200)
                                return FailForHttpStatus(
                                    result,
                                    (int)response.StatusCode);
                            byte[] bytes = ReadBounded(response);
                            // The decoder throws on invalid UTF-8, which the catch below maps to
                            // an encoding failure instead of passing damaged text to
                            // ParseResponse.
                            string json = new UTF8Encoding(
                                false,
                                true).GetString(bytes);
                            return ParseResponse(result, json);
                        }
                    }
                }
                catch (WebException exception)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return Fail(
                            result,
                            CnipaQueryFailureKind.Cancelled,
                            "查询已取消");
                    // Error statuses reach this point as a WebException with a response. Its
                    // status and Retry-After are recorded the same way as on the normal path, and
                    // the response is disposed afterwards.
                    using (var failedResponse =
                        exception.Response as HttpWebResponse)
                    {
                        if (failedResponse != null)
                        {
                            result.HttpStatusCode = (int)failedResponse.StatusCode;
                            result.RetryAfterSeconds = ParseRetryAfter(
                                failedResponse.Headers["Retry-After"]);
                            result.ResponseType = ClassifyContentType(
                                failedResponse.ContentType);
                            result.QueryStage = "http";
                            return FailForHttpStatus(
                                result,
                                (int)failedResponse.StatusCode);
                        }
                    }
                    // With no response at all, such as a timeout or a refused connection, the
                    // failure is reported as a network error.
                    return Fail(
                        result,
                        CnipaQueryFailureKind.NetworkError,
                        "连接官方查询服务失败");
                }
                catch (ResponseTooLargeException)
                {
                    return Fail(
                        result,
                        CnipaQueryFailureKind.ResponseTooLarge,
                        "官方响应超过安全大小限制");
                }
                catch (DecoderFallbackException)
                {
                    return Fail(
                        result,
                        CnipaQueryFailureKind.InvalidResponse,
                        "官方响应编码异常");
                }
                catch (FormatException)
                {
                    // A FormatException thrown anywhere in the try is reported as a changed
                    // response structure, and the message says verification state was not updated.
                    return Fail(
                        result,
                        CnipaQueryFailureKind.InvalidResponse,
                        "官方响应结构已变化，未更新缴费核实状态");
                }
                catch (IOException)
                {
                    return Fail(
                        result,
                        CnipaQueryFailureKind.NetworkError,
                        "读取官方查询结果失败");
                }
            }
        }
    }
}
