/*
 * Pairs a SAT access method value with the display label shown for it, both fixed at construction.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class SatAccessMethodOptionViewModel
{
    public SatAccessMethodOptionViewModel(SatAccessMethod value, string label)
    {
        Value = value;
        Label = label;
    }

    public SatAccessMethod Value { get; }

    public string Label { get; }
}
