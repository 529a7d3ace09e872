// Stand-in for MaterialDesignThemes.Wpf.Card (the MaterialDesignThemes package is not served here):
// a content control with rounded corners, the only member ParamsView.xaml sets.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
        public static readonly DependencyProperty UniformCornerRadiusProperty =
            DependencyProperty.Register(nameof(UniformCornerRadius), typeof(double), typeof(Card), new PropertyMetadata(2.0));

        public double UniformCornerRadius
        {
            get => (double)GetValue(UniformCornerRadiusProperty);
            set => SetValue(UniformCornerRadiusProperty, value);
        }
    }
}
