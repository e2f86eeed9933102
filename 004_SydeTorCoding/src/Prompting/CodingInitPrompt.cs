/*
 * Holds the fixed instruction text given to a coding agent so it creates or improves the
 * repository's AGENTS.md agent-instruction file.
 */
namespace SydeTor.Coding.Prompting;

public static class CodingInitPrompt
{
    /// <summary>
    /// Being a const, this string is compiled into every assembly that reads it, so changing the
    /// wording means rebuilding those callers too, not only this one.
    /// </summary>
    public const string Text =
        "Set up this repository's agent instructions. First look for an existing AGENTS.md or CLAUDE.md at the repository root and read it; if one exists, improve it rather than replacing it, keeping every existing rule. Then examine the repository (README, build files, project layout, test projects, scripts, CI configuration) and write a concise AGENTS.md at the root that tells a coding agent: what the project is and how it is laid out; the exact commands to build, run and test (and which test lanes matter); code style and conventions that are not obvious from the code; where configuration and secrets come from, without recording any secret; and the rules an agent must follow before committing. Keep it under about 150 lines, use headings and bullet lists, state only what you verified in the repository, and do not invent commands. If CLAUDE.md exists and AGENTS.md does not, create AGENTS.md and leave CLAUDE.md as a one-line pointer to it only if you were asked to; otherwise do not touch CLAUDE.md. Finish by listing what you wrote and anything you could not verify.";
}
