/*
 * Holds the shared colours and control styling for the app's windows. Static brushes serve
 * code-built controls. Apply gives a window the app icon and a XAML dictionary whose implicit
 * Button style restyles every button in that window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;

namespace Crm.RemoteControl;

internal static class UiTheme
{
    /// <summary>
    /// These hex values are repeated as literals in the XAML in Apply. Ink matches SidebarBrush,
    /// Line matches BorderBrush and Blue matches PrimaryBrush, so a colour change must be made in
    /// both places.
    /// </summary>
    public static readonly SolidColorBrush Ink = Frozen(0x17, 0x20, 0x33);
    public static readonly SolidColorBrush Line = Frozen(0xDD, 0xE2, 0xEC);
    public static readonly SolidColorBrush Blue = Frozen(0x5B, 0x5B, 0xD6);

    private static SolidColorBrush Frozen(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        // A frozen brush is read-only and can be used from any thread, which a static instance
        // shared by every window requires.
        brush.Freeze();
        return brush;
    }

    public static TextBlock SectionHeader(string text)
    {
        var header = new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0, 0, 0, 8) };
        // The Dock value only takes effect when the caller adds the header to a DockPanel.
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    /// <summary>Rows of a comfortable height in the window's ink, framed by its line colour.</summary>
    public static void ConfigureList(DataGrid list)
    {
        list.Foreground = Ink;
        list.BorderBrush = Line;
        list.RowHeight = 30;
    }

    public static void Apply(Window window)
    {
        // The ??= keeps an icon the window already has. The pack URI uses this assembly's name, so
        // the icon resolves from this assembly's resources.
        window.Icon ??= BitmapFrame.Create(new Uri($"pack://application:,,,/{typeof(UiTheme).Assembly.GetName().Name};component/Assets/app.ico"));
        // A new dictionary is parsed and merged on each call, so calling Apply twice on the same
        // window adds it twice. In the template, later triggers win when several apply: a pressed
        // button shows 0.8 opacity rather than 0.9, and a disabled one shows 0.45. Keyboard focus
        // swaps in a 2-pixel primary-colour border.
        window.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse("""
<ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                    xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <SolidColorBrush x:Key="PrimaryBrush" Color="#5B5BD6"/>
  <SolidColorBrush x:Key="SidebarBrush" Color="#172033"/>
  <SolidColorBrush x:Key="SurfaceMutedBrush" Color="#EEF1F7"/>
  <SolidColorBrush x:Key="BorderBrush" Color="#DDE2EC"/>
  <Style TargetType="Button">
    <Setter Property="Background" Value="{StaticResource SurfaceMutedBrush}"/>
    <Setter Property="Foreground" Value="{StaticResource SidebarBrush}"/>
    <Setter Property="BorderBrush" Value="{StaticResource BorderBrush}"/>
    <Setter Property="BorderThickness" Value="0"/>
    <Setter Property="FontWeight" Value="SemiBold"/>
    <Setter Property="Cursor" Value="Hand"/>
    <Setter Property="Template">
      <Setter.Value>
        <ControlTemplate TargetType="Button">
          <Border x:Name="Root" Background="{TemplateBinding Background}"
                  BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="10">
            <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"
                              Margin="{TemplateBinding Padding}" RecognizesAccessKey="True"/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Root" Property="Opacity" Value="0.9"/></Trigger>
            <Trigger Property="IsPressed" Value="True"><Setter TargetName="Root" Property="Opacity" Value="0.8"/></Trigger>
            <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Root" Property="BorderBrush" Value="{StaticResource PrimaryBrush}"/><Setter TargetName="Root" Property="BorderThickness" Value="2"/></Trigger>
            <Trigger Property="IsEnabled" Value="False"><Setter TargetName="Root" Property="Opacity" Value="0.45"/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>
"""));
    }
}
