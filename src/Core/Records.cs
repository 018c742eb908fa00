using System.Text.Json.Serialization;

namespace MyDataDocs.Core;

// The stored data of the «Αιτήματα ΑΑΔΕ» and «Οφειλές» pages (requests.json, debts.json).

public sealed class RequestsData
{
    public Dictionary<Guid, ClientRequests> Clients { get; set; } = new();
}

public sealed class ClientRequests
{
    public List<AadeRequest> Items { get; set; } = new();
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>Null until the first check; the next check then takes its list as the baseline.</summary>
    public DateTime? LastRun { get; set; }
}

public sealed class AadeRequest
{
    /// <summary>"new", "changed", or "" once seen.</summary>
    public string Flag { get; set; } = "";
    public string CaseNumber { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public string PrevStatus { get; set; } = "";
    public DateTime? StatusChangedAt { get; set; }
    public DateTime FirstSeen { get; set; }
    public string Submitted { get; set; } = "";
    public string Updated { get; set; } = "";
    public string MessageText { get; set; } = "";
    public string AnswerText { get; set; } = "";
    [JsonIgnore] public bool IsAnswered => AnswerText.Length > 0;
}

public sealed class DebtsData
{
    public Dictionary<Guid, ClientDebts> Clients { get; set; } = new();
}

public sealed class ClientDebts
{
    public DebtsResult Last { get; set; }
    public KeaoResult Keao { get; set; }
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string KeaoStatus { get; set; } = "";
    public string KeaoMessage { get; set; } = "";
    public List<DebtsHistoryEntry> History { get; set; } = new();
}

public sealed class DebtsHistoryEntry
{
    public DateTime At { get; set; }
    public string Source { get; set; } = "";
    public decimal Total { get; set; }
    public int Count { get; set; }
    public int New { get; set; }
    public string Status { get; set; } = "";
}

public sealed class DebtItem
{
    public bool IsNew { get; set; }
    public string Title { get; set; } = "";
    /// <summary>«ΑΑΔΕ» or «ΚΕΑΟ».</summary>
    public string Source { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>The due date as the source wrote it.</summary>
    public string Due { get; set; } = "";
    public string PaymentCode { get; set; } = "";
    public bool Regulated { get; set; }
    /// <summary>The source row's columns in their order.</summary>
    public Dictionary<string, string> Columns { get; set; } = new();
    public List<Dictionary<string, string>> Installments { get; set; } = new();
    public Dictionary<string, string> Discount { get; set; }
}

/// <summary>The AADE debts of one fetch: items outside and under settlements, with totals by key.</summary>
public sealed class DebtsResult
{
    public string Source { get; set; } = "ΑΑΔΕ";
    public DateTime FetchedAt { get; set; }
    public List<DebtItem> Unregulated { get; set; } = new();
    public List<DebtItem> Regulated { get; set; } = new();
    public Dictionary<string, decimal> Totals { get; set; } = new();
    [JsonIgnore] public IEnumerable<DebtItem> All => Unregulated.Concat(Regulated);
    [JsonIgnore] public decimal GrandTotal => Get("unreg_total") + Get("reg_total");
    public decimal Get(string key) => Totals.TryGetValue(key, out var v) ? v : 0m;
}

public sealed class KeaoResult
{
    public DateTime FetchedAt { get; set; }
    public List<DebtItem> Items { get; set; } = new();
    public List<string> Agencies { get; set; } = new();
    public decimal Total { get; set; }
    public decimal Regulated { get; set; }
    public decimal Unregulated { get; set; }

    /// <summary>Marks the items that the previous result did not have; gives their count.</summary>
    public static int MarkNew(KeaoResult fresh, KeaoResult previous) => AadeDebts.Mark(fresh.Items, previous?.Items);
}
