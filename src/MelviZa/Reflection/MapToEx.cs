using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using Mapster;

namespace MelviZa.Reflection;

public static class MapToEx
{
    /// <summary>
    /// Maps the source, by property names, to a T: into destination when given, with the source
    /// read as sourceType when given, and with a Mapster config when given. A sequence maps to an
    /// array element by element.
    /// </summary>
    public static T MapTo<T>(this object? source, object? destination = null, Type? sourceType = null, TypeAdapterConfig? config = null)
    {
        if (source is null)
            return default!;
        config ??= TypeAdapterConfig.GlobalSettings;

        if (typeof(T).IsArray && source is IEnumerable items && source is not string)
        {
            var elementType = typeof(T).GetElementType()!;
            var list = items.Cast<object?>().ToList();
            var array = Array.CreateInstance(elementType, list.Count);
            for (int i = 0; i < list.Count; i++)
                array.SetValue(list[i] is null ? null : list[i]!.Adapt(list[i]!.GetType(), elementType, config), i);
            return (T)(object)array;
        }

        sourceType ??= source.GetType();
        return destination is null
            ? (T)source.Adapt(sourceType, typeof(T), config)!
            : (T)source.Adapt(destination, sourceType, typeof(T), config);
    }

    /// <summary>
    /// Copies the scalar properties (value types and strings) of source into a new T, whose key,
    /// set through keySelector, is key or a new id. A depth above 1 also clones the nested objects
    /// that many levels down; collections are never copied.
    /// </summary>
    public static T CloneTo<T, TKey>(this T source, TKey? key, Expression<Func<T, TKey>> keySelector, int? depth)
        where T : class, new()
    {
        var clone = (T)Clone(source, typeof(T), depth ?? 1);
        var keyProperty = (PropertyInfo)((MemberExpression)keySelector.Body).Member;
        keyProperty.SetValue(clone, key is null ? Global.NewId() : key);
        return clone;
    }

    private static object Clone(object source, Type type, int depth)
    {
        var clone = Activator.CreateInstance(type)!;
        foreach (var property in type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
        {
            var value = property.GetValue(source);
            var propertyType = property.PropertyType;
            if (propertyType.IsValueType || propertyType == typeof(string))
                property.SetValue(clone, value);
            else if (depth > 1 && value is not null && value is not IEnumerable)
                property.SetValue(clone, Clone(value, value.GetType(), depth - 1));
        }
        return clone;
    }
}
