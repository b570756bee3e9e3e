using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace InvoiceService.Tests
{
    public class InvoiceServiceTests
    {
        [Fact]
        public void RunBackgroundSavesEachRecordOfTheWindowWithItsFirstAttachment()
        {
            // A3 lies past the last window the service requests, so the milestones endpoint never
            // returns it, and A2 has no attachment id, so it gets no attachment call.
            string data = JsonConvert.SerializeObject(new
            {
                brokeragePaymentMilestones = new[]
                {
                    Record("A1", "2025-01-26T09:30:00", "ATT-1"),
                    Record("A2", "2025-02-28T23:59:59", null),
                    Record("A3", "2025-03-01T00:00:00", "ATT-1") // past the last window
                },
                attachments = new Dictionary<string, object>
                {
                    ["ATT-1"] = new[]
                    {
                        new { fileName = "first.pdf", attachmentBody = "Zmlyc3Q=" },
                        new { fileName = "second.pdf", attachmentBody = "c2Vjb25k" }
                    }
                }
            });
            using (StandIns standIns = new StandIns(data))
            {
                string log = StandIns.RunProgram();

                var calls = standIns.Calls().Select(call => call["parameters"]).ToList();
                Assert.Equal(new[] { "UPDATE_INV A1", "UPDATE_ATTC A1", "UPDATE_INV A2" },
                    calls.Select(call => call["@flag"] + " " + call["@bpm18digitId"]));
                // Values arrive as text: 1250.5 stays as written, the booleans become True and
                // False, and the ISO timestamps lose their T separator.
                Assert.Equal(new[] { "1250.5", "True", "False", "2025-01-26 09:30:00", "2025-01-02 03:04:05", "ATT-1" },
                    new[] { "@BrokerageDue", "@Active", "@DueForPayment", "@LastModifiedDate", "@createdDate", "@AttachmentId" }
                        .Select(name => (string)calls[0][name]));
                Assert.Equal("first.pdf Zmlyc3Q=", calls[1]["@AttachmentFileName"] + " " + calls[1]["@AttachmentBody"]);
                // Two separate log lines, each counting one record, show that A1 and A2 came back
                // in different fetch windows.
                Assert.Equal(2, Regex.Matches(log, @"Total records pulled: 1\r?\n").Count);
            }
        }

        [Fact]
        public void RunBackgroundLogsAnErrorForEachDayWhenTheApiIsUnreachable()
        {
            // No StandIns is created here, so nothing listens on the API or SQL ports and every
            // fetch the service makes fails.
            string log = StandIns.RunProgram();

            Assert.Equal(35, Regex.Matches(log, @"\[Error\]").Count);
            Assert.Contains("Fetching data from 2025/02/28 12:00", log);
        }

        static object Record(string id, string lastModifiedDate, string attachmentId)
        {
            return new
            {
                bookingId = "BK-" + id, brokerageDue = 1250.5, active = true, dueForPayment = false,
                lastModifiedDate, createdDate = "2025-01-02T03:04:05", attachmentId, bpm18digitId = id
            };
        }
    }
}
