namespace Serenity.Launcher.Infrastructure;

/// <summary>What a product's page lets the user do, from the product and their best license for it.</summary>
public enum EntitlementState
{
    Locked,
    Active,
    Unavailable,
    Unredeemed,
    Expired,
    Restricted,
}

/// <summary>The page the shell opens on.</summary>
public enum StartPage
{
    Products,
    Licenses,
}

/// <summary>The shell's navigation sections.</summary>
public enum Section
{
    Products,
    Licenses,
    Updates,
    Settings,
}

/// <summary>How an inline message is themed.</summary>
public enum FeedbackKind
{
    None,
    Success,
    Error,
}
