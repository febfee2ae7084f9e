using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class sk
    {
        /// <summary>
        /// Populates the given Styles with the shared control styles and registers four button
        /// styles as deferred resources. The parent stack in the context must be balanced: every
        /// PushParent has a matching PopParent before the name scope is completed.
        /// </summary>
        public static unsafe void hmy(global::System.IServiceProvider serviceProvider, Avalonia.Styling.Styles styles)
        {
            // The context is keyed to the resource URI so that relative lookups made while
            // building resolve against this file.
            var context = new XamlIlContext.Context<global::Avalonia.Styling.Styles>(serviceProvider, new object[] { so.Singleton }, "avares://Lorrino/Themes/Controls.axaml");
            context.RootObject = styles;
            context.IntermediateRoot = styles;
            context.PushParent(styles);

            if (styles.Resources is ResourceDictionary resources)
            {
                // Reserves room for the four deferred entries added below, so the dictionary grows
                // at most once.
                resources.EnsureCapacity(resources.Count + 4);
            }
            // This cast throws if Resources is not a ResourceDictionary, unlike the guarded check
            // just above.
            var dictionary = (ResourceDictionary)styles.Resources;
            // Deferred entries are built only on first lookup by key, and each factory keeps the
            // context for that later build.
            dictionary.AddDeferred("NavButton", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_4.Build_1, context));
            dictionary.AddDeferred("PrimaryButton", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_4.Build_3, context));
            dictionary.AddDeferred("SuccessButton", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_4.Build_5, context));
            dictionary.AddDeferred("GhostButton", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_4.Build_6, context));

            // Each style is pushed as parent by BeginStyle and popped here before being added, so
            // DynamicSetter can push and pop its setter on top of it.
            var card = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "card"));
            card.Add(DynamicSetter(context, Border.BackgroundProperty, "BgPanelBrush"));
            card.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(12.0)));
            card.Add(new Setter(Decorator.PaddingProperty, new Thickness(20.0)));
            card.Add(DynamicSetter(context, Border.BorderBrushProperty, "BorderSubtleBrush"));
            card.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1.0)));
            // Pops the style pushed by BeginStyle. Leaving this out would leave the stack
            // unbalanced for every later style.
            context.PopParent();
            styles.Add(card);

            var stat = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "stat"));
            stat.Add(DynamicSetter(context, Border.BackgroundProperty, "BgPanelBrush"));
            stat.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(12.0)));
            stat.Add(new Setter(Decorator.PaddingProperty, new Thickness(18.0)));
            stat.Add(DynamicSetter(context, Border.BorderBrushProperty, "BorderSubtleBrush"));
            stat.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1.0)));
            context.PopParent();
            styles.Add(stat);

            var badge = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "badge"));
            badge.Add(DynamicSetter(context, Border.BackgroundProperty, "BadgeGradientBrush"));
            badge.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(8.0)));
            badge.Add(new Setter(Layoutable.WidthProperty, 28.0));
            badge.Add(new Setter(Layoutable.HeightProperty, 28.0));
            context.PopParent();
            styles.Add(badge);

            var badgeLarge = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "badgeLg"));
            badgeLarge.Add(DynamicSetter(context, Border.BackgroundProperty, "BadgeGradientBrush"));
            badgeLarge.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(12.0)));
            badgeLarge.Add(new Setter(Layoutable.WidthProperty, 56.0));
            badgeLarge.Add(new Setter(Layoutable.HeightProperty, 56.0));
            context.PopParent();
            styles.Add(badgeLarge);

            var console = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "console"));
            console.Add(DynamicSetter(context, Border.BackgroundProperty, "BgConsoleBrush"));
            console.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(10.0)));
            console.Add(DynamicSetter(context, Border.BorderBrushProperty, "BorderSubtleBrush"));
            console.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1.0)));
            context.PopParent();
            styles.Add(console);

            var pill = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "pill"));
            pill.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(20.0)));
            // Horizontal padding of 10 and vertical padding of 3.
            pill.Add(new Setter(Decorator.PaddingProperty, new Thickness(10.0, 3.0)));
            pill.Add(DynamicSetter(context, Border.BackgroundProperty, "PillPrimaryBrush"));
            context.PopParent();
            styles.Add(pill);

            // Matches a Border carrying both "pill" and "success" classes. It is more specific
            // than the plain pill selector, so its background wins over PillPrimaryBrush.
            var pillSuccess = BeginStyle(context, Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "pill"), "success"));
            pillSuccess.Add(DynamicSetter(context, Border.BackgroundProperty, "PillSuccessBrush"));
            context.PopParent();
            styles.Add(pillSuccess);

            var pillWarn = BeginStyle(context, Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "pill"), "warn"));
            pillWarn.Add(DynamicSetter(context, Border.BackgroundProperty, "PillWarnBrush"));
            context.PopParent();
            styles.Add(pillWarn);

            var pillError = BeginStyle(context, Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "pill"), "error"));
            pillError.Add(DynamicSetter(context, Border.BackgroundProperty, "PillErrorBrush"));
            context.PopParent();
            styles.Add(pillError);

            var pillAccent = BeginStyle(context, Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "pill"), "accent"));
            pillAccent.Add(DynamicSetter(context, Border.BackgroundProperty, "PillAccentBrush"));
            context.PopParent();
            styles.Add(pillAccent);

            var heading1 = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(TextBlock)), "h1"));
            heading1.Add(new Setter(TextBlock.FontSizeProperty, 30.0));
            heading1.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.Bold));
            heading1.Add(DynamicSetter(context, TextBlock.ForegroundProperty, "FgBaseBrush"));
            context.PopParent();
            styles.Add(heading1);

            var heading2 = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(TextBlock)), "h2"));
            heading2.Add(new Setter(TextBlock.FontSizeProperty, 24.0));
            heading2.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.Bold));
            heading2.Add(DynamicSetter(context, TextBlock.ForegroundProperty, "FgBaseBrush"));
            context.PopParent();
            styles.Add(heading2);

            var subtitle = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(TextBlock)), "subtitle"));
            subtitle.Add(new Setter(TextBlock.FontSizeProperty, 20.0));
            subtitle.Add(DynamicSetter(context, TextBlock.ForegroundProperty, "FgMutedBrush"));
            context.PopParent();
            styles.Add(subtitle);

            var sectionLabel = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(TextBlock)), "sectionLabel"));
            sectionLabel.Add(new Setter(TextBlock.FontSizeProperty, 20.0));
            sectionLabel.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.Bold));
            sectionLabel.Add(DynamicSetter(context, TextBlock.ForegroundProperty, "FgSubtleBrush"));
            context.PopParent();
            styles.Add(sectionLabel);

            var monoText = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(TextBlock)), "mono"));
            monoText.Add(DynamicSetter(context, TextBlock.FontFamilyProperty, "MonoFontFamily"));
            context.PopParent();
            styles.Add(monoText);

            // TextBox needs its own style because the TextBlock selector above does not match it.
            // It sets the same family through TemplatedControl's property.
            var monoTextBox = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(TextBox)), "mono"));
            monoTextBox.Add(DynamicSetter(context, TemplatedControl.FontFamilyProperty, "MonoFontFamily"));
            context.PopParent();
            styles.Add(monoTextBox);

            var gradientProgress = BeginStyle(context, Selectors.Class(Selectors.OfType((Selector)null, typeof(ProgressBar)), "gradient"));
            gradientProgress.Add(DynamicSetter(context, TemplatedControl.ForegroundProperty, "ProgressGradientBrush"));
            gradientProgress.Add(DynamicSetter(context, TemplatedControl.BackgroundProperty, "BgInputBrush"));
            // A radius of 20 is larger than half of the 8 minimum height, so a bar at minimum
            // height has fully rounded ends.
            gradientProgress.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(20.0)));
            gradientProgress.Add(new Setter(Layoutable.MinHeightProperty, 8.0));
            context.PopParent();
            styles.Add(gradientProgress);

            // Pops the Styles root pushed at the start. After this the stack is empty.
            context.PopParent();
            // Styles is not normally a StyledElement, so this usually skips the assignment. The
            // name scope is still completed below.
            if ((object)styles is StyledElement element)
            {
                NameScope.SetNameScope(element, context.AvaloniaNameScope);
            }
            context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Creates a style and pushes it as the current parent. The caller must pop it after adding
        /// setters.
        /// </summary>
        private static Style BeginStyle(XamlIlContext.Context<Styles> context, Selector selector)
        {
            var style = new Style();
            context.PushParent(style);
            style.Selector = selector;
            return style;
        }

        /// <summary>
        /// Builds a setter whose value is a dynamic resource reference, so the brush or font
        /// follows later changes to the resource, such as a theme switch. The key is not checked
        /// here; a missing key leaves the property unresolved rather than throwing.
        /// </summary>
        private static Setter DynamicSetter(XamlIlContext.Context<Styles> context, AvaloniaProperty property, string resourceKey)
        {
            var setter = new Setter();
            context.PushParent(setter);
            setter.Property = property;
            var extension = new DynamicResourceExtension(resourceKey);
            // The target property must be set only while ProvideValue runs and is cleared right
            // after, so a later lookup does not see a stale target.
            context.ProvideTargetProperty = XamlIlHelpers.fas();
            var value = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            setter.Value = value;
            // Pops only the setter, leaving the owning style as parent for the next setter.
            context.PopParent();
            return setter;
        }
    }
}
