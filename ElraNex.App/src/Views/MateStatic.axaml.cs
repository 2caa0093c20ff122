using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;

namespace ElraNex.App.Views;

public class MateStatic : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal Avalonia.Controls.Canvas Hop;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal Avalonia.Controls.Canvas Body;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal Avalonia.Controls.Canvas Eyes;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal Avalonia.Controls.Canvas Cap;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    internal Avalonia.Controls.Canvas Tassel;
    public MateStatic()
    {
        InitializeComponent();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        var nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
        Hop = nameScope?.Find<Avalonia.Controls.Canvas>("Hop");
        Body = nameScope?.Find<Avalonia.Controls.Canvas>("Body");
        Eyes = nameScope?.Find<Avalonia.Controls.Canvas>("Eyes");
        Cap = nameScope?.Find<Avalonia.Controls.Canvas>("Cap");
        Tassel = nameScope?.Find<Avalonia.Controls.Canvas>("Tassel");
    }
}
