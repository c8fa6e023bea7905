/*
 * Record holding sitemap XML with its timestamp, page and chunk counts.
 */
namespace Bellenor.Umbraco.SEO.Services;

public record SitemapResult(string Xml, DateTime GeneratedAt, int PageCount, int ChunkCount);
