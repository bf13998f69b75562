/*
 * Serilog destructuring policy that logs a DcsLmManifest as only its dcsuf Id, Download, Title and
 * Author, leaving out the installs data.
 */
using System.Diagnostics.CodeAnalysis;

using LiveryLink.Importer.DcsLm;

using Serilog.Core;
using Serilog.Events;

namespace LiveryLink.Logging;

public class DcsLmLiveryManifestDestructuringPolicy : IDestructuringPolicy
{
    public bool TryDestructure(
        object value,
        ILogEventPropertyValueFactory propertyValueFactory,
        [NotNullWhen(true)] out LogEventPropertyValue? result)
    {
        // Any other type yields null, so Serilog moves on to its other destructuring rules for
        // that value.
        result = value is DcsLmManifest dcsLmManifest 
            ? propertyValueFactory.CreatePropertyValue(new
            {
                Id = dcsLmManifest.Dcsuf.Id,
                Download = dcsLmManifest.Dcsuf.Download,
                Title = dcsLmManifest.Dcsuf.Title,
                Author = dcsLmManifest.Dcsuf.Author,
            }, destructureObjects: true) 
            : null;
        // Returns true only when a DcsLmManifest was turned into a property value.
        return result is not null;
    }
}
