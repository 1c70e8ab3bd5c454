namespace DaltaNex.Presentation.Licensing;

/// <summary>What a plan button or link does.</summary>
public enum AccountAction { Refresh, ViewTrace, SeePlans, ManageBilling, Reactivate, EnterKey, UpdateApp }

/// <summary>The parts of the account panel, top to bottom.</summary>
public enum AccountPart { Notices, TikTok, PlanChecking, Plan, Subscription, Today, Activate, Buy }

/// <summary>Where the keyboard goes when the panel asks for it.</summary>
public enum AccountFocus { Done, Key, Proof }

/// <summary>A button or link of the panel: its words, what it does, and whether it works now.</summary>
public sealed record AccountCommand(string Label, AccountAction Action, bool Enabled = true);

/// <summary>A line under a control: a hint, or a problem.</summary>
public sealed record AccountInlineMessage(string Text, bool IsError);

/// <summary>A section's place in the panel: its label, the name a screen reader says, and whether it is first or last.</summary>
public sealed record AccountSectionSlot(AccountPart Part, string? Label, bool First, bool Last)
{
    /// <summary>What a screen reader calls the section.</summary>
    public string? Title => Label;
}

/// <summary>A plan card: the plan, its price and its buy button.</summary>
public sealed record AccountPlanOption(string Id, string Title, string? Badge, string Price, string Period, string Detail, bool Featured,
    string BuyLabel, bool CanBuy, string BuyName);

/// <summary>The plan's headline, one part of it stressed.</summary>
public sealed record AccountHeadline(string Before, string Accent, string After)
{
    /// <summary>The whole headline.</summary>
    public string Text => Before + Accent + After;
}

/// <summary>A checkout being waited for: what it waits for and how to go back to it.</summary>
public sealed record AccountWaiting(string Title, string Detail, string ReopenLabel, string CancelLabel);
