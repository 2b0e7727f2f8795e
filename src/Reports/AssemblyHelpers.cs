/*
 * Reads resources embedded in the assembly passed to the constructor, looked up by their full
 * manifest resource name. Callers get either an open stream or the whole content read at once as
 * bytes or as text.
 */
using System.Reflection;

namespace MelviZa.API.Reports;

public class AssemblyHelpers
{
    Assembly assembly;

    public AssemblyHelpers(Assembly assembly)
    {
        this.assembly = assembly;
    }

    public Stream GetResourceStream(string resourceName)
    {
        var stream = assembly.GetManifestResourceStream(resourceName);
        // When the name is not found, the assembly returns null. That null is turned into an
        // exception here, so callers never receive a null stream.
        if (stream == null)
            throw new Exception("Impossibile trovare la risorsa `" + resourceName + "`.");

        return stream;
    }

    public byte[] ReadAllBytes(string resourceName)
    {
        using var stream = GetResourceStream(resourceName);
        using var br = new BinaryReader(stream);

        // Reads the whole resource in one call, using the stream's length as the count.
        return br.ReadBytes((int)stream.Length);
    }

    public string ReadAllText(string resourceName)
    {
        using var stream = GetResourceStream(resourceName);
        using var reader = new StreamReader(stream);

        return reader.ReadToEnd();
    }
}
