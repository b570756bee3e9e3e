/*
 * Plain classes that Json.NET fills from the two API replies. Invoices wraps the list of
 * milestones, and Attachments wraps the attachment list for one attachment id. RunBackground reads
 * these properties and passes them to the stored procedure.
 */
using System;
using System.Collections.Generic;

namespace InvoiceService.Models
{
    /// <summary>
    /// Strings, doubles, booleans and DateTimes are all bound to VarChar parameters when written.
    /// </summary>
    public class BrokeragePaymentMilestone
    {
        public string bookingId { get; set; }
        public string poNumber { get; set; }
        public string brokerageType { get; set; }
        public double brokerageDue { get; set; }
        public bool active { get; set; }
        public string chequeNo { get; set; }
        public double brokerageDuePercentage { get; set; }
        public bool dueForPayment { get; set; }
        public string dueDate { get; set; }
        public double amountPaidByCustomerPercentage { get; set; }
        public bool registrationDateCriteriaApplicable { get; set; }
        public double amountPaidByCustomer { get; set; }
        public string invoiceNumber { get; set; }
        /// <summary>
        /// Parsed by Json.NET, then formatted back to text when sent to the database.
        /// </summary>
        public DateTime lastModifiedDate { get; set; }
        public string attachmentId { get; set; }
        public string SESNumber { get; set; }
        public string bpm18digitId { get; set; }
        public DateTime createdDate { get; set; }
        public string bpmTaxCode { get; set; }
    }

    public class Attachment
    {
        public string fileName { get; set; }
        public string attachmentBody { get; set; }
    }

    /// <summary>
    /// Only the first entry of attachments is read, after checking that the list is not empty.
    /// </summary>
    public class Attachments
    {
        public Boolean Success { get; set; }
        public String errorMessage { get; set; }
        public List<Attachment> attachments { get; set; }
    }

    public class Invoices
    {
        public Boolean success { get; set; }
        public String errorMessage { get; set; }
        public List<BrokeragePaymentMilestone> brokeragePaymentMilestones { get; set; }
    }
}
