-- The table and procedure that InvoiceService saves brokerage payment milestones through.
CREATE TABLE Invoice (
    bpm18digitId varchar(18) NOT NULL PRIMARY KEY,
    BookingId varchar(100) NULL,
    PoNumber varchar(100) NULL,
    BrokerageType varchar(100) NULL,
    BrokerageDue varchar(50) NULL,
    Active varchar(10) NULL,
    ChequeNo varchar(100) NULL,
    BrokerageDuePercentage varchar(50) NULL,
    DueForPayment varchar(10) NULL,
    DueDate varchar(50) NULL,
    AmountPaidByCustomerPercentage varchar(50) NULL,
    SESNumber varchar(100) NULL,
    RegistrationDateCriteriaApplicable varchar(10) NULL,
    AmountPaidByCustomer varchar(50) NULL,
    InvoiceNumber varchar(100) NULL,
    LastModifiedDate varchar(19) NULL,
    AttachmentId varchar(100) NULL,
    createdDate varchar(19) NULL,
    bpmTaxCode varchar(100) NULL,
    AttachmentFileName varchar(255) NULL,
    AttachmentBody varchar(max) NULL
);
GO

CREATE PROCEDURE usp_Invoice
    @flag varchar(20) = NULL,
    @bpm18digitId varchar(18) = NULL,
    @BookingId varchar(100) = NULL,
    @PoNumber varchar(100) = NULL,
    @BrokerageType varchar(100) = NULL,
    @BrokerageDue varchar(50) = NULL,
    @Active varchar(10) = NULL,
    @ChequeNo varchar(100) = NULL,
    @BrokerageDuePercentage varchar(50) = NULL,
    @DueForPayment varchar(10) = NULL,
    @DueDate varchar(50) = NULL,
    @AmountPaidByCustomerPercentage varchar(50) = NULL,
    @SESNumber varchar(100) = NULL,
    @RegistrationDateCriteriaApplicable varchar(10) = NULL,
    @AmountPaidByCustomer varchar(50) = NULL,
    @InvoiceNumber varchar(100) = NULL,
    @LastModifiedDate varchar(19) = NULL,
    @AttachmentId varchar(100) = NULL,
    @createdDate varchar(19) = NULL,
    @bpmTaxCode varchar(100) = NULL,
    @AttachmentFileName varchar(255) = NULL,
    @AttachmentBody varchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @flag = 'UPDATE_INV'
    BEGIN
        UPDATE Invoice SET BookingId = @BookingId, PoNumber = @PoNumber, BrokerageType = @BrokerageType,
            BrokerageDue = @BrokerageDue, Active = @Active, ChequeNo = @ChequeNo,
            BrokerageDuePercentage = @BrokerageDuePercentage, DueForPayment = @DueForPayment, DueDate = @DueDate,
            AmountPaidByCustomerPercentage = @AmountPaidByCustomerPercentage, SESNumber = @SESNumber,
            RegistrationDateCriteriaApplicable = @RegistrationDateCriteriaApplicable,
            AmountPaidByCustomer = @AmountPaidByCustomer, InvoiceNumber = @InvoiceNumber,
            LastModifiedDate = @LastModifiedDate, AttachmentId = @AttachmentId, createdDate = @createdDate,
            bpmTaxCode = @bpmTaxCode
        WHERE bpm18digitId = @bpm18digitId;
        IF @@ROWCOUNT = 0
            INSERT INTO Invoice (bpm18digitId, BookingId, PoNumber, BrokerageType, BrokerageDue, Active, ChequeNo,
                BrokerageDuePercentage, DueForPayment, DueDate, AmountPaidByCustomerPercentage, SESNumber,
                RegistrationDateCriteriaApplicable, AmountPaidByCustomer, InvoiceNumber, LastModifiedDate,
                AttachmentId, createdDate, bpmTaxCode)
            VALUES (@bpm18digitId, @BookingId, @PoNumber, @BrokerageType, @BrokerageDue, @Active, @ChequeNo,
                @BrokerageDuePercentage, @DueForPayment, @DueDate, @AmountPaidByCustomerPercentage, @SESNumber,
                @RegistrationDateCriteriaApplicable, @AmountPaidByCustomer, @InvoiceNumber, @LastModifiedDate,
                @AttachmentId, @createdDate, @bpmTaxCode);
    END
    ELSE IF @flag = 'UPDATE_ATTC'
        UPDATE Invoice SET AttachmentFileName = @AttachmentFileName, AttachmentBody = @AttachmentBody
        WHERE bpm18digitId = @bpm18digitId;
END
GO
