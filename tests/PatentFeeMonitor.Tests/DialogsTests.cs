/*
 * Checks how OfficialRequestDiagnostics sorts official-query events into transport failures,
 * business rejections, successes and failed rows, and which label ClassifyFailure gives each.
 * Every event is first written and read back through a diagnostic log in a per-instance temporary
 * folder. The row checks IsSuccessfulRow and IsFailedRow take the raw status, service code and
 * decision fields directly, with 0 as the third argument in every call here.
 */
using System;
using System.IO;
using System.Linq;
using PatentRuntime;
using Xunit;

namespace PatentFeeMonitor.Tests
{
    public class DialogsTests : IDisposable
    {
        /// <summary>
        /// Each test instance has its own folder, which Dispose removes and which the log writes
        /// into.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dialogs-tests-" + Guid.NewGuid().ToString("N"));

        public DialogsTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        // Events go through the diagnostic log as the program writes them, so the log filters see
        // the sanitized form.
        private ProgramCore.OfficialQueryDiagnosticEvent Recorded(ProgramCore.OfficialQueryDiagnosticEvent e)
        {
            // A new log over the same folder per call. Several events recorded in one test share
            // that folder.
            var log = new ProgramCore.OfficialQueryDiagnostics(folder);
            // A fresh request id lets Single pick out exactly this event among others already in
            // the folder.
            e.RequestId = Guid.NewGuid().ToString("N");
            // The write must succeed, or the read that follows would test nothing.
            Assert.True(log.TryRecord(e));
            return log.Read().Single(r => r.RequestId == e.RequestId);
        }

        [Fact]
        public void TransportFailureIsHttpLevelAndNamedByStatus()
        {
            var e = Recorded(new ProgramCore.OfficialQueryDiagnosticEvent { Stage = "fee", HttpStatus = 412, FailureKind = "http_412", Outcome = "failure" });
            // A non-200 status counts as a transport failure.
            Assert.True(ProgramCore.OfficialRequestDiagnostics.IsHttpTransportFailure(e));
            Assert.False(ProgramCore.OfficialRequestDiagnostics.IsBusinessFailure(e));
            // The label names the status number.
            Assert.Equal("HTTP 412", ProgramCore.OfficialRequestDiagnostics.ClassifyFailure(e));
            // Any non-200 status makes the row a failed row.
            Assert.True(ProgramCore.OfficialRequestDiagnostics.IsFailedRow(e.HttpStatus, e.ServiceCode, 0, e.DecisionCode, e.Outcome));
        }

        [Fact]
        public void RequestWithoutStatusIsTransportFailureOnlyWhenItFailed()
        {
            var timeout = Recorded(new ProgramCore.OfficialQueryDiagnosticEvent { Stage = "fee", FailureKind = "timeout", Outcome = "failure" });
            // With no status at all, a failed outcome still counts as a transport failure.
            Assert.True(ProgramCore.OfficialRequestDiagnostics.IsHttpTransportFailure(timeout));
            // A failure without a status is labelled as a network or timeout problem.
            Assert.Equal("网络或超时", ProgramCore.OfficialRequestDiagnostics.ClassifyFailure(timeout));
            var queue = Recorded(new ProgramCore.OfficialQueryDiagnosticEvent { Stage = "queue", Outcome = "info" });
            // An informational event without a status is not a failure, and its label is empty.
            Assert.False(ProgramCore.OfficialRequestDiagnostics.IsHttpTransportFailure(queue));
            Assert.Equal("", ProgramCore.OfficialRequestDiagnostics.ClassifyFailure(queue));
        }

        [Fact]
        public void BusinessFailureIsHttp200WithRejectingServiceCode()
        {
            // HTTP 200 together with a rejecting service code of 500.
            var e = Recorded(new ProgramCore.OfficialQueryDiagnosticEvent { Stage = "fee", HttpStatus = 200, ServiceCode = 500, FailureKind = "service_error", Outcome = "failure" });
            Assert.True(ProgramCore.OfficialRequestDiagnostics.IsBusinessFailure(e));
            Assert.False(ProgramCore.OfficialRequestDiagnostics.IsHttpTransportFailure(e));
            // The label names a business-code rejection rather than HTTP.
            Assert.Equal("业务码拒绝", ProgramCore.OfficialRequestDiagnostics.ClassifyFailure(e));
            // A rejecting service code rules out success even though HTTP is 200.
            Assert.False(ProgramCore.OfficialRequestDiagnostics.IsSuccessfulRow(e.HttpStatus, e.ServiceCode, 0, e.DecisionCode));
            // Without a service code an HTTP 200 is not a business failure, nor a success.
            Assert.False(ProgramCore.OfficialRequestDiagnostics.IsBusinessFailure(new ProgramCore.OfficialQueryDiagnosticEvent { HttpStatus = 200 }));
            // A missing service code also rules out success.
            Assert.False(ProgramCore.OfficialRequestDiagnostics.IsSuccessfulRow(200, null, 0, ""));
        }

        [Fact]
        public void SuccessNeedsBothCodesAndNoFailingDecision()
        {
            var e = Recorded(new ProgramCore.OfficialQueryDiagnosticEvent { Stage = "fee", HttpStatus = 200, ServiceCode = 200, Outcome = "success" });
            // Success needs both HTTP 200 and service code 200.
            Assert.True(ProgramCore.OfficialRequestDiagnostics.IsSuccessfulRow(e.HttpStatus, e.ServiceCode, 0, e.DecisionCode));
            Assert.False(ProgramCore.OfficialRequestDiagnostics.IsFailedRow(e.HttpStatus, e.ServiceCode, 0, e.DecisionCode, e.Outcome));
            Assert.Equal("", ProgramCore.OfficialRequestDiagnostics.ClassifyFailure(e));
            // A decision code such as "fee_rows_invalid" overrides two good codes.
            Assert.False(ProgramCore.OfficialRequestDiagnostics.IsSuccessfulRow(200, 200, 0, "fee_rows_invalid"));
            // That decision code makes the row failed even though the outcome is only "info".
            Assert.True(ProgramCore.OfficialRequestDiagnostics.IsFailedRow(200, 200, 0, "fee_rows_invalid", "info"));
        }

        [Fact]
        public void ObservedManualRequestKeepsItsStageAndCountsAsSuccess()
        {
            // The event as the manual-request observation writes it.
            var e = Recorded(new ProgramCore.OfficialQueryDiagnosticEvent { Stage = "manual", HttpStatus = 200, ServiceCode = 200, ResponseType = "json", Outcome = "info", Action = "manual_review" });
            // The stage survives the log round trip unchanged.
            Assert.Equal("manual", e.Stage);
            // Counted as a success from its codes alone, even though the outcome is "info".
            Assert.True(ProgramCore.OfficialRequestDiagnostics.IsSuccessfulRow(e.HttpStatus, e.ServiceCode, 0, e.DecisionCode));
        }
    }
}
