namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Marks a provider that needs no API key (a local server).</summary>
public interface ICredentialFreeLlmProvider
{
}
