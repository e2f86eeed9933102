namespace SydeTor.Coding.Comparison;

/// <summary>What a side-by-side comparison sets against each other.</summary>
public enum SideBySideComparisonMode
{
    /// <summary>One prompt on two routes (lanes or models).</summary>
    ModelVsModel,

    /// <summary>One prompt on one route, with the context engine on and off.</summary>
    ContextEngineAbTest,

    /// <summary>The name the <c>/versus</c> command gives <see cref="ModelVsModel"/>.</summary>
    Versus = ModelVsModel,

    /// <summary>The name the live panel gives <see cref="ContextEngineAbTest"/>.</summary>
    ContextEngine = ContextEngineAbTest,

    /// <summary>The name the <c>/context-engine-test</c> command gives <see cref="ContextEngineAbTest"/>.</summary>
    Diff = ContextEngineAbTest,
}
