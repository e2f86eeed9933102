/*
 * Pairs a managed Ollama artifact and its generation with a gate lease. Interlocked.Exchange lets
 * only the first Dispose release the gate, and after that Held reads false.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Hosting;

public sealed class ManagedOllamaPull:IDisposable
{
    private IDisposable? _gate;
    internal ManagedOllamaPull(ManagedOllamaArtifact artifact,Guid generation,IDisposable gate){Artifact=artifact;Generation=generation;_gate=gate;}
    public ManagedOllamaArtifact Artifact{get;}
    public Guid OperationId => Artifact.OperationId;
    internal bool Held=>Volatile.Read(ref _gate)is not null;internal Guid Generation{get;}
    public void Dispose()=>Interlocked.Exchange(ref _gate,null)?.Dispose();
}
