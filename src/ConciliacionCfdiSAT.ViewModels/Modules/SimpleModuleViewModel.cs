/*
 * A concrete module that only passes its title, subtitle and status label to the base.
 */
namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class SimpleModuleViewModel : ModuleViewModelBase
{
    public SimpleModuleViewModel(string title, string subtitle, string statusLabel)
        : base(title, subtitle, statusLabel)
    {
    }
}
