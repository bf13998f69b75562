/*
 * XAML markup extension that resolves a service from the application's static provider, not from
 * the provider XAML passes in.
 */
namespace LiveryLink.Browser
{
    using System;
    using System.Windows.Markup;
    using Microsoft.Extensions.DependencyInjection;

    public class ServiceLocatorMarkupExtension : MarkupExtension
    {
        private readonly Type _serviceType;

        public ServiceLocatorMarkupExtension(Type serviceType)
        {
            // A null type is rejected as soon as the extension is constructed.
            _serviceType = serviceType ?? throw new ArgumentNullException(nameof(serviceType));
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var provider = App.ServiceProvider;

            if (provider == null)
            {
                return new Exception("Service provider is not initialized or accessible.");
            }

            // GetRequiredService throws when the type is not registered.
            return provider.GetRequiredService(_serviceType);
        }
    }
}
