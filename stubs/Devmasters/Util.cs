/*
 * Stand-in for the maker's Devmasters.Net library, which no registry here serves: it renders an
 * object's properties as a URL query string, letting a property name its own renderer.
 */
using System.Globalization;
using System.Reflection;

namespace Devmasters.Net;

public interface IQueryStringRenderer
{
    string? RenderQueryString(object? objValue);
}

[AttributeUsage(AttributeTargets.Property)]
public class QueryStringRendererAttribute(Type renderer) : Attribute
{
    public Type Renderer { get; } = renderer;
}

public static class Util
{
    /// <summary>
    /// One name=value pair for every property under flags, in declaration order, joined with &amp;;
    /// null renders as an empty value.
    /// </summary>
    public static string PropertiesToQueryString(object obj, BindingFlags flags)
    {
        return string.Join("&", obj.GetType().GetProperties(flags).Select(p =>
        {
            var value = p.GetValue(obj);
            var attr = p.GetCustomAttribute<QueryStringRendererAttribute>();
            var text = attr != null
                ? ((IQueryStringRenderer)Activator.CreateInstance(attr.Renderer, true)!).RenderQueryString(value)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            return $"{Uri.EscapeDataString(p.Name)}={Uri.EscapeDataString(text ?? "")}";
        }));
    }
}
