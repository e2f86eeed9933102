namespace SydeTor.Coding.Commands;

/// <summary>What a project command leaves as proof of its result.</summary>
public enum ProjectCommandExpectedEvidence
{
    /// <summary>Only the exit code.</summary>
    ProcessExit = 0,
    /// <summary>A Visual Studio test results (TRX) report written to <c>{reportPath}</c>.</summary>
    Trx = 1,
    /// <summary>A JUnit XML report written to <c>{reportPath}</c>.</summary>
    JUnit = 2
}
