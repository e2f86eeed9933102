namespace SydeTor.Skills.Models;

/// <summary>How much a permission lets a call do, from reading to administering the machine; ordered by risk.</summary>
public enum PermissionLevel
{
    Read,
    Write,
    History,
    Dangerous,
    Admin
}
