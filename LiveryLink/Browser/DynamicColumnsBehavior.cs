/*
 * Attaches to a UniformGrid and binds its column count to its own actual width through
 * WidthToColumnsConverter. The binding is re-applied whenever the grid is resized. The size
 * handler is removed when the behavior detaches.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace LiveryLink.Browser
{
    public class DynamicColumnsBehavior : Behavior<UniformGrid>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.SizeChanged += OnSizeChanged;
            // Applying the binding at attach time sets a column count before any resize happens.
            UpdateColumns();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.SizeChanged -= OnSizeChanged;
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateColumns();
        }

        private void UpdateColumns()
        {
            // Every size change replaces the previous binding with a fresh one and a new converter
            // instance. UpdateTarget then pushes the current width through the converter at once.
            if (AssociatedObject != null)
            {
                // Create binding inline
                var binding = new Binding
                {
                    Source = AssociatedObject,
                    Path = new PropertyPath("ActualWidth"),
                    Converter = new WidthToColumnsConverter()
                };

                // Assign binding to UniformGrid.Columns property
                BindingOperations.SetBinding(AssociatedObject, UniformGrid.ColumnsProperty, binding);

                // Force update
                BindingOperations.GetBindingExpression(AssociatedObject, UniformGrid.ColumnsProperty)?.UpdateTarget();
            }
        }
    }
}
