namespace SydeTor.Skills.Models;

/// <summary>How far a person's answer to a permission request reaches.</summary>
public enum PermissionGrantScope
{
    /// <summary>This one call only.</summary>
    Once,

    /// <summary>The rest of the current run, without asking.</summary>
    Run,

    /// <summary>The rest of this conversation, until revoked.</summary>
    Conversation,

    /// <summary>Every conversation in this workspace.</summary>
    Workspace,

    /// <summary>Everywhere.</summary>
    Global,

    /// <summary>From now on.</summary>
    Always,

    /// <summary>The name some views give <see cref="Once"/>.</summary>
    Turn = Once,

    /// <summary>The name some views give <see cref="Once"/>.</summary>
    OneDecision = Once,

    /// <summary>The name some hosts give <see cref="Conversation"/>.</summary>
    Session = Conversation,
}
