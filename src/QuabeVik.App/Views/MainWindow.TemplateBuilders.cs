/*
 * Builds in code the controls of two MainWindow data templates: one row for an effect in the
 * detail list and one text item. Each builder takes the template's service provider, makes a
 * context from it and hands that context to every markup extension's ProvideValue, so bindings,
 * resources and localized texts resolve as they would from markup. The row reads its own data item
 * for the name and the Revert visibility, and climbs to the window to reach the MainViewModel
 * commands. ClrProperty and SetValueOrBind are the helpers every build uses for property access
 * and for values that may turn out to be bindings.
 */
namespace QuabeVik.App.Views {
    using System;
    using Avalonia;
    using Avalonia.Platform;
    using Avalonia.Controls;
    using Avalonia.Interactivity;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Metadata;
    using Avalonia.Styling;
    using Avalonia.Controls.Primitives;
    using Avalonia.Markup.Xaml;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : Window {
        
        private partial class TemplateBuilders
        {
            /// <summary>
            /// A card Border holding a four-column Grid: the name sits in the star column and takes
            /// all free width, while Edit, Revert and Play sit in Auto columns sized to their
            /// buttons.
            /// </summary>
            public static object BuildEffectRow(global::System.IServiceProvider provider)
            {
                // Built once per row and passed to every ProvideValue call below.
                var context = CreateContext(provider);
                var row = new global::Avalonia.Controls.Border() {
                    Classes = {
                        "card",
                    },
                    Margin = new global::Avalonia.Thickness(0, 0, 0, 8),
                    Padding = new global::Avalonia.Thickness(16, 10, 16, 10),
                    Child = 
                    new global::Avalonia.Controls.Grid() {
                        ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions() {
                            new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)),
                            new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                            new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                            new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                        },
                        Children = {
                            new global::Avalonia.Controls.TextBlock() {
                                FontSize = 15,
                                Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294309365),
                                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                                [Grid.ColumnProperty] = 0,
                                [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() {
                                    // Binds to Name on the row's data item, updating when that
                                    // item raises PropertyChanged.
                                    Path = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                                        .Property(ClrProperty("Name", typeof(string)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context),
                            },
                            SetValueOrBind(new global::Avalonia.Controls.Button() {
                                Classes = {
                                    "ghost",
                                },
                                Margin = new global::Avalonia.Thickness(0, 0, 8, 0),
                                [Grid.ColumnProperty] = 1,
                                [!Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() {
                                    // The row's DataContext is the effect item, which has no
                                    // commands, so the path climbs to the nearest Window, casts
                                    // its DataContext to MainViewModel and reads
                                    // EditEffectCommand. The parameter binding has no path, so the
                                    // command receives the row's data item itself.
                                    Path = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                                        .Ancestor(typeof(global::Avalonia.Controls.Window), 0)
                                        .Property(global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                        .TypeCast<global::QuabeVik.App.ViewModels.MainViewModel>()
                                        .Property(ClrProperty("EditEffectCommand", typeof(global::System.Windows.Input.ICommand)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context),
                                [!Avalonia.Controls.Button.CommandParameterProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() {}.ProvideValue(context),
                            }, global::Avalonia.Controls.ContentControl.ContentProperty, new global::QuabeVik.App.I18n.LocalizeExtension(@"detail_edit") { }.ProvideValue(context)),
                            SetValueOrBind(new global::Avalonia.Controls.Button() {
                                Classes = {
                                    "ghost",
                                },
                                Margin = new global::Avalonia.Thickness(0, 0, 8, 0),
                                [Grid.ColumnProperty] = 2,
                                [!Avalonia.Visual.IsVisibleProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() {
                                    // Revert shows only for a customized effect; when hidden it
                                    // takes no space, so its Auto column shrinks to zero and Play
                                    // moves next to Edit.
                                    Path = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                                        .Property(ClrProperty("IsCustomized", typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context),
                                [!Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() {
                                    // Same climb as Edit, ending at RevertEffectCommand, with the
                                    // row's item again as parameter.
                                    Path = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                                        .Ancestor(typeof(global::Avalonia.Controls.Window), 0)
                                        .Property(global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                        .TypeCast<global::QuabeVik.App.ViewModels.MainViewModel>()
                                        .Property(ClrProperty("RevertEffectCommand", typeof(global::System.Windows.Input.ICommand)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context),
                                [!Avalonia.Controls.Button.CommandParameterProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() {}.ProvideValue(context),
                            }, global::Avalonia.Controls.ContentControl.ContentProperty, new global::QuabeVik.App.I18n.LocalizeExtension(@"detail_revert") { }.ProvideValue(context)),
                            new global::Avalonia.Controls.Button() {
                                Classes = {
                                    "ghost",
                                },
                                [Grid.ColumnProperty] = 3,
                                [!Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() {
                                    // Same climb again, to PlayEffectCommand; this button's
                                    // content is a panel, so it is assigned directly and not
                                    // through SetValueOrBind.
                                    Path = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
                                        .Ancestor(typeof(global::Avalonia.Controls.Window), 0)
                                        .Property(global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                        .TypeCast<global::QuabeVik.App.ViewModels.MainViewModel>()
                                        .Property(ClrProperty("PlayEffectCommand", typeof(global::System.Windows.Input.ICommand)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build(),
                                }.ProvideValue(context),
                                [!Avalonia.Controls.Button.CommandParameterProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension() {}.ProvideValue(context),
                                Content = new global::Avalonia.Controls.StackPanel() {
                                    Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                                    Spacing = 6,
                                    Children = {
                                        SetValueOrBind(new global::Avalonia.Controls.TextBlock() {
                                            // The glyph comes from the icon.play resource and goes
                                            // through SetValueOrBind like the localized texts.
                                            Classes = {
                                                "icon",
                                            },
                                            FontSize = 12,
                                            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                                        }, global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(@"icon.play") { }.ProvideValue(context)),
                                        SetValueOrBind(new global::Avalonia.Controls.TextBlock() {
                                            // The label text comes from the detail_play
                                            // localization key.
                                            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                                        }, global::Avalonia.Controls.TextBlock.TextProperty, new global::QuabeVik.App.I18n.LocalizeExtension(@"detail_play") { }.ProvideValue(context)),
                                    },
                                },
                            },
                        },
                    },
                };
                return row;
            }

            /// <summary>
            /// A single TextBlock showing the data item's Display property.
            /// </summary>
            public static object BuildLanguageItem(global::System.IServiceProvider provider)
            {
                var context = CreateContext(provider);
                var item = new global::Avalonia.Controls.TextBlock() {
                    // A reflection binding: Display is looked up by name on the item at run time,
                    // so nothing checks that property when the template is built.
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension(@"Display") { }.ProvideValue(context),
                };
                return item;
            }

            private static global::Avalonia.Data.Core.IPropertyInfo ClrProperty(string name, global::System.Type type)
            {
                // The getter looks the property up by name on the object's runtime type at every
                // read, and a missing property yields null; the null setter leaves the binding
                // read-only.
                return new global::Avalonia.Data.Core.ClrPropertyInfo(name, o => o.GetType().GetProperty(name)?.GetValue(o), null, type);
            }

            /// <summary>
            /// Returns target so the call can sit inline inside a collection initializer.
            /// </summary>
            private static T SetValueOrBind<T>(T target, global::Avalonia.AvaloniaProperty property, object value)
                where T : global::Avalonia.AvaloniaObject
            {
                // A markup extension may return a binding or a ready value; a binding is attached
                // with Bind so the property follows its source.
                if (value is global::Avalonia.Data.IBinding binding)
                {
                    global::Avalonia.AvaloniaObjectExtensions.Bind(target, property, binding);
                }
                else
                {
                    // A plain value, such as a text resolved once, is set directly.
                    target.SetValue(property, value);
                }
                return target;
            }
        }
    }
}
