/*
 * Immutable record describing one step of a checkout-preparation run, with an optional result.
 */
using System;

namespace SydeTor.Chat.Components;

public sealed record CheckoutPreparationActivityView(
    Guid RunId,
    string RelativeDirectory,
    string Phase,
    int Step,
    int TotalSteps,
    string Message,
    CheckoutPreparationResultView? Result);
