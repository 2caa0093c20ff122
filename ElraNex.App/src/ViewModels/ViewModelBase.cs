/*
 * Common base for view models, adding nothing to ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraNex.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
