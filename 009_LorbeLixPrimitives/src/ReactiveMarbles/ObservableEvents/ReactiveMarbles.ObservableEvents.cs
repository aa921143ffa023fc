/*
 * Supplies an assembly attribute that holds a type, a placeholder NullEvents type and Events()
 * extensions: a FrameworkElement-typed call gets an RxFrameworkElementEvents wrapper, while the
 * generic overload returns null.
 */
using System;
using System.Windows;

namespace ReactiveMarbles.ObservableEvents {

    #region Infrastructure

    [AttributeUsage(AttributeTargets.Assembly)]
    class GenerateStaticEventObservablesAttribute(Type type) : System.Attribute {
        public Type Type { get; } = type;
    }

    sealed class NullEvents;

    static class ObservableGeneratorExtensions {
        public static NullEvents Events<T>(this T eventHost) => default;
        public static RxFrameworkElementEvents Events(this FrameworkElement item) => new(item);
    }

    #endregion
}
