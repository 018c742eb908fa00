namespace MyDataDocs.Core;

/// <summary>Bound by position to the «Έσοδα + Έξοδα», «Έσοδα», «Έξοδα» buttons.</summary>
public enum FetchSides { Both, IncomeOnly, ExpenseOnly }

public enum DocSide { Income, Expense }

/// <summary>The declaration order is the PDF column's sort order.</summary>
public enum PdfState { NoPdfAccess, Available, Downloaded, Exists, NotPdf, Failed }

/// <summary>One myDATA document as the grid shows it. Amounts are positive; IsCredit says to subtract.</summary>
public sealed class DocRecord
{
    public DocSide Side { get; set; }
    public string ClientName { get; set; } = "";
    public DateTime? IssueDate { get; set; }
    public string InvoiceType { get; set; } = "";
    public string InvoiceTypeDescription { get; set; } = "";
    public string Series { get; set; } = "";
    public string Number { get; set; } = "";
    public string Mark { get; set; } = "";
    public string CounterpartAfm { get; set; } = "";
    /// <summary>Null until GSIS gives it.</summary>
    public string CounterpartName { get; set; }
    public decimal Net { get; set; }
    public decimal Vat { get; set; }
    public decimal Withholdings { get; set; }
    public decimal Gross { get; set; }
    public bool IsCredit { get; set; }
    public bool IsCancelled { get; set; }
    /// <summary>The ΜΑΡΚ of the cancellation, when there is one.</summary>
    public string CancelledByMark { get; set; }
    /// <summary>Transmitted by the company itself although it is its expense (14.x, 17.x).</summary>
    public bool SelfTransmitted { get; set; }
    public string PdfUrl { get; set; }
    public bool HasPdfUrl => !string.IsNullOrEmpty(PdfUrl);
    public PdfState PdfState { get; set; }
    public string PdfPath { get; set; }
    public string PdfNote { get; set; }
    public bool Checked { get; set; }

    public string SeriesNumber => Series.Length > 0 ? $"{Series}-{Number}" : Number;
}

/// <summary>One client's documents for a period, kept in memory only.</summary>
public sealed class FetchResult
{
    public ClientInfo Client { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public List<DocRecord> Income { get; set; } = new();
    public List<DocRecord> Expenses { get; set; } = new();
    public IEnumerable<DocRecord> All => Income.Concat(Expenses);
}
