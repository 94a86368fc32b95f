using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.FSharp.Collections;

namespace Garviro.Utilities
{
    /// <summary>
    /// FrameworkElementFactory and DataTemplate utility functions.
    /// </summary>
    public static class DataTemplate
    {
        /// <summary>
        /// Utility function to append a list of FrameworkElementFactorys to a given FrameworkElementFactory.
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="children"></param>
        /// <returns></returns>
        public static FrameworkElementFactory appendChildren(FrameworkElementFactory factory, IEnumerable<FrameworkElementFactory> children)
        {
            // Children are appended in enumeration order, and the same factory is returned so that
            // calls can be chained.
            foreach (var child in children) factory.AppendChild(child);
            return factory;
        }

        /// <summary>
        /// Utility function to set a list of values to a
        /// given FrameworkElementFactory.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="factory"></param>
        /// <returns></returns>
        public static FrameworkElementFactory setValues<T>(IEnumerable<Tuple<DependencyProperty, T>> values, FrameworkElementFactory factory)
        {
            // Values are applied in sequence order, so for a property that appears twice the last
            // value wins.
            foreach (var value in values) factory.SetValue(value.Item1, value.Item2);
            return factory;
        }

        /// <summary>
        /// Utility function to set a list of bindings to a
        /// given FrameworkElementFactory.
        /// </summary>
        /// <param name="bindings"></param>
        /// <param name="factory"></param>
        /// <returns></returns>
        public static FrameworkElementFactory setBindings<T>(IEnumerable<Tuple<DependencyProperty, T>> bindings, FrameworkElementFactory factory) where T : BindingBase
        {
            // Bindings are applied in sequence order, so for a property that appears twice the
            // last binding wins.
            foreach (var binding in bindings) factory.SetBinding(binding.Item1, binding.Item2);
            return factory;
        }

        /// <summary>
        /// Returns a new FrameworkElementFactory using the given UIElement
        /// as the generic class. This is useful for leveraging type inference.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static FrameworkElementFactory toFactory<T>()
        {
            // T is not constrained, so any type can be passed here, and the type is checked only
            // when the factory is built.
            return new FrameworkElementFactory(typeof(T));
        }

        /// <summary>
        /// Adds a list of GridLengths to a given FrameworkElementFactory.
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="columns"></param>
        /// <returns></returns>
        public static FrameworkElementFactory addColumnDefinitions(FrameworkElementFactory factory, IEnumerable<System.Windows.GridLength> columns)
        {
            // Each width becomes its own ColumnDefinition child factory, appended in the order
            // given. The value is boxed to object so that a single setValues<object> call takes
            // it.
            return appendChildren(factory, columns.Select(gl => setValues(new[] { Tuple.Create(ColumnDefinition.WidthProperty, (object)gl) }, new FrameworkElementFactory(typeof(ColumnDefinition)))));
        }

        /// <summary>
        /// Adds a list of GridLengths to a given FrameworkElementFactory.
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static FrameworkElementFactory addRowDefinitions(FrameworkElementFactory factory, IEnumerable<System.Windows.GridLength> rows)
        {
            // Each height becomes its own RowDefinition child factory, appended in the order
            // given.
            return appendChildren(factory, rows.Select(gl => setValues(new[] { Tuple.Create(RowDefinition.HeightProperty, (object)gl) }, new FrameworkElementFactory(typeof(RowDefinition)))));
        }

    }
}
