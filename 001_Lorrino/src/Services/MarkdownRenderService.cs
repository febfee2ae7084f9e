/*
 * Converts Markdown to HTML with one Markdig pipeline built once with advanced extensions,
 * treating null as empty.
 */
using Markdig;

namespace Lorrino.Services;

public sealed class MarkdownRenderService
{
    private readonly MarkdownPipeline _pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .Build();

    public string ToHtml(string markdown) => Markdig.Markdown.ToHtml(markdown ?? string.Empty, _pipeline);

    public string ToRenderedText(string markdown) => markdown ?? string.Empty;
}
