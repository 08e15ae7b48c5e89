/*
 * Named values for the domain's status, type and mode fields, such as the invoice's DocumentStatus
 * and SalesDocumentType and the payment's PaymentMode.
 */
namespace LannoLin.Domain.Enums;
/// <summary>
/// Every enum here numbers from 1, so the default value 0, which an unassigned property holds,
/// matches no named member. SalesInvoice initializes Status to Draft and DocumentType to
/// TaxInvoice, so a new invoice does not hold 0 in those two fields.
/// </summary>
public enum BackupProviderType { Local = 1, GoogleDrive = 2, OneDrive = 3, Dropbox = 4, S3Compatible = 5 }
public enum LicenseStatus { Trial = 1, Active = 2, OfflineGrace = 3, Expired = 4, VerificationRequired = 5 }
public enum BusinessType { Retail = 1, Wholesale = 2, Supermarket = 3, Pharmacy = 4, Electronics = 5, GarmentsAndFootwear = 6, Hardware = 7, FmcgDistributor = 8, Manufacturing = 9, ServiceProvider = 10, MultiCategory = 11 }
public enum InventoryValuationMethod { WeightedAverage = 1, Fifo = 2 }
public enum ProductType { Goods = 1, Service = 2, NonStock = 3, Bundle = 4 }
public enum BatchStatus { Active = 1, Quarantined = 2, Expired = 3, Exhausted = 4 }
public enum StockMovementType { Opening = 1, Purchase = 2, Sale = 3, SalesReturn = 4, PurchaseReturn = 5, AdjustmentIn = 6, AdjustmentOut = 7, Damaged = 8, Expired = 9, TransferIn = 10, TransferOut = 11, CancellationReversal = 12 }
public enum SalesDocumentType { TaxInvoice = 1, BillOfSupply = 2, Quotation = 3, SalesOrder = 4, DeliveryChallan = 5, ProformaInvoice = 6, SalesReturn = 7, CreditNote = 8 }
public enum PurchaseDocumentType { PurchaseOrder = 1, PurchaseInvoice = 2, PurchaseReceipt = 3, PurchaseReturn = 4, DebitNote = 5 }
public enum PaymentMode { Cash = 1, BankTransfer = 2, Upi = 3, Card = 4, Cheque = 5, Credit = 6 }
public enum AccountType { Asset = 1, Liability = 2, Equity = 3, Revenue = 4, Expense = 5 }
/// <summary>
/// Records which side, debit or credit, increases an account's balance.
/// </summary>
public enum NormalBalance { Debit = 1, Credit = 2 }
public enum VoucherType { Journal = 1, Payment = 2, Receipt = 3, Contra = 4, Sales = 5, Purchase = 6, CreditNote = 7, DebitNote = 8, OpeningBalance = 9, StockAdjustment = 10 }
public enum DocumentStatus { Draft = 1, Finalized = 2, Cancelled = 3, Held = 4 }
/// <summary>
/// Each value picks a tax scheme; SalesInvoice holds columns for both GST and sales tax.
/// </summary>
public enum TaxRegime { IndiaGst = 1, UsSalesTax = 2 }
