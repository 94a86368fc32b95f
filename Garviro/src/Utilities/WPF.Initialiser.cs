/*
 * Builds the shared values that the WPF helpers read; a static constructor fills the fields of WPF
 * and of Converters the first time WPF is touched. Most values are Lazy wrappers around factory
 * objects, so the UI synchronization context, the error style and every converter are created on
 * their first Value rather than here, while the two Rx builders and the two error templates are
 * made eagerly.
 */
namespace Garviro.Utilities
{
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using RxBuilder = Garviro.Utilities.Rx.RxBuilder;
    using RxUiBuilder = Garviro.Utilities.Rx.RxUiBuilder;

    /// <summary>
    /// The module's initialiser: the values the members in WPF.cs read.
    /// </summary>
    public static partial class WPF
    {
        /// <summary>
        /// Built by UiContextFactory on the first read of Value, not when the class initialises.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly Lazy<System.Windows.Threading.DispatcherSynchronizationContext> uiContext;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly RxBuilder rx;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly RxUiBuilder rxUi;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly System.Windows.DataTemplate dataTemplateErrorValue;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly ControlTemplate controlTemplateErrorValue;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly Lazy<Style> styleErrorValue;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly Tuple<double, double> topCenter;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly Tuple<double, double> bottomCenter;

        static WPF()
        {
            uiContext = LazyExtensions.Create<System.Windows.Threading.DispatcherSynchronizationContext>(new Garviro.Utilities.Dispatcher.UiContextFactory());
            rx = new RxBuilder();
            rxUi = new RxUiBuilder();
            // Made eagerly with new template objects; a WPF template belongs to the dispatcher of
            // the thread that creates it, here whichever thread first touches WPF.
            dataTemplateErrorValue = setErrorTemplateContent<System.Windows.DataTemplate>("Data Template Error", new System.Windows.DataTemplate());
            controlTemplateErrorValue = setErrorTemplateContent<ControlTemplate>("Control Template Error", new ControlTemplate());
            styleErrorValue = LazyExtensions.Create<Style>(new CreateErrorStyle());
            // The Converters fields are assigned only here, so they hold nothing until this
            // constructor has run; each converter instance itself is made on its first Value.
            Converters.stringOConverter = LazyExtensions.Create(new CreateStringOConverter());
            Converters.isZeroConverter = LazyExtensions.Create(new CreateIsZeroConverter());
            Converters.notConverter = LazyExtensions.Create(new CreateNotConverter());
            Converters.debugConverter = LazyExtensions.Create(new CreateDebugConverter());
            Converters.stripReturnsConverter = LazyExtensions.Create(new CreateStripReturnsConverter());
            Converters.boolToVisibilityConverter = LazyExtensions.Create(new CreateBoolToVisibilityConverter());
            Converters.pathToFileNameConverter = LazyExtensions.Create(new CreatePathToFileNameConverter());
            Converters.pathToDirectoryNameConverter = LazyExtensions.Create(new CreatePathToDirectoryNameConverter());
            // Unit names for CreateFileSizeConverter, built from the end so that B is the head and
            // YB the last of nine entries, each a step up from the one before.
            FSharpList<string> list = FSharpList<string>.Cons("B", FSharpList<string>.Cons("KB", FSharpList<string>.Cons("MB", FSharpList<string>.Cons("GB", FSharpList<string>.Cons("TB", FSharpList<string>.Cons("PB", FSharpList<string>.Cons("EB", FSharpList<string>.Cons("ZB", FSharpList<string>.Cons("YB", FSharpList<string>.Empty)))))))));
            Converters.fileSizeConverter = LazyExtensions.Create(new CreateFileSizeConverter(list));
            Converters.enumDescriptionConverter = LazyExtensions.Create(new CreateEnumDescriptionConverter());
            Converters.dateConverter = LazyExtensions.Create(new CreateDateConverter());
            topCenter = new Tuple<double, double>(0.5, 0.0);
            bottomCenter = new Tuple<double, double>(0.5, 1.0);
        }
    }
}
