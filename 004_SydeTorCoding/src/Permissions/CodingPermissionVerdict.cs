namespace SydeTor.Coding.Permissions;

/// <summary>What a permission policy says about one tool call.</summary>
public enum CodingPermissionVerdict
{
    /// <summary>The call runs without asking.</summary>
    Allow,

    /// <summary>The call runs only once the person approves it.</summary>
    Ask,

    /// <summary>A deny rule switches the tool off.</summary>
    Deny,

    /// <summary>Same as <see cref="Ask"/>.</summary>
    RequiresApproval = Ask,

    /// <summary>Same as <see cref="Deny"/>.</summary>
    Denied = Deny,

    /// <summary>Same as <see cref="Deny"/>.</summary>
    Block = Deny
}
