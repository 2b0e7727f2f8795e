using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MelviZa.API.Database.Extensions;

public static class PropertyBuilderEx
{
    /// <summary>
    /// An id column: at most 32 non-Unicode characters.
    /// </summary>
    public static PropertyBuilder<T> Id<T>(this PropertyBuilder<T> builder) =>
        builder.HasMaxLength(32).IsUnicode(false);

    /// <summary>
    /// A text column of the given length, non-Unicode unless asked.
    /// </summary>
    public static PropertyBuilder<T> Testo<T>(this PropertyBuilder<T> builder, int length, bool unicode = false) =>
        builder.HasMaxLength(length).IsUnicode(unicode);
}
