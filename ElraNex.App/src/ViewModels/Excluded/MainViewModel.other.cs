/*
 * Declares only the private DrawTextTarget enum, with four cases. None is listed first, so it is
 * the default value of the enum.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Display;
using ElraNex.App.Native;
using ElraNex.Core.Editing;
using ElraNex.Core.Highlighting;
using ElraNex.Core.Help;
using ElraNex.Core.Parsing;
using ElraNex.Core.Plotting;
using ElraNex.App.Services;
using Avalonia.Platform.Storage;
using ElraNex.App.Controls;
using ElraNex.Core.Model;
using ElraNex.Core.Pdf;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private enum DrawTextTarget { None, Point, Edge, Selection }
}
