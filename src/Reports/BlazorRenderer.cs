/*
 * Renders a Blazor component to an HTML string without a browser, using the injected HtmlRenderer.
 * Both public overloads convert their input into a ParameterView and pass it to the private
 * method, which does the render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.HtmlRendering;

namespace MelviZa.API.Reports;

public class BlazorRenderer
{

    readonly HtmlRenderer _htmlRenderer;

    public BlazorRenderer(HtmlRenderer htmlRenderer)
    {
        _htmlRenderer = htmlRenderer;
    }

    public Task<string> RenderComponent<T>() where T : IComponent =>
        RenderComponent<T>(ParameterView.Empty);

    /// <summary>
    /// Each dictionary key must match the name of a parameter declared by T.
    /// </summary>
    public Task<string> RenderComponent<T>(Dictionary<string, object?> dictionary) where T : IComponent =>
      RenderComponent<T>(ParameterView.FromDictionary(dictionary));

    Task<string> RenderComponent<T>(ParameterView parameters) where T : IComponent
    {
        // The renderer requires its work to run on its own dispatcher. Because of that, both the
        // render and the reading of the HTML happen inside InvokeAsync.
        return _htmlRenderer.Dispatcher.InvokeAsync(async () =>
        {
            HtmlRootComponent output = await _htmlRenderer.RenderComponentAsync<T>(parameters);
            return output.ToHtmlString();
        });
    }

}
