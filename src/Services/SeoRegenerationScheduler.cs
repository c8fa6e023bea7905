/*
 * Debounces requests to regenerate sitemap.xml and llms.txt. The first request starts a one-shot
 * 10-second timer, further requests during the countdown are absorbed, and a request that arrives
 * during a run sets a flag that schedules exactly one more countdown after it. _gate guards the
 * timer and the three flags, while the generation itself runs outside the lock on the timer's
 * thread. Each run resolves its services from a new DI scope, works only at RuntimeLevel.Run, and
 * logs failures instead of throwing. After Dispose, requests are ignored.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Services;

namespace Bellenor.Umbraco.SEO.Services;

/// <summary>
/// Debounced sitemap.xml and llms.txt regeneration.
/// </summary>
public class SeoRegenerationScheduler : ISeoRegenerationScheduler, IDisposable
{
    private static readonly TimeSpan DebounceWindow = TimeSpan.FromSeconds(10);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<SeoRegenerationScheduler> _logger;
    private readonly object _gate = new();

    private Timer? _timer;
    private bool _running;
    private bool _dirtyDuringRun;
    private bool _disposed;

    public SeoRegenerationScheduler(
        IServiceScopeFactory scopeFactory,
        IRuntimeState runtimeState,
        ILogger<SeoRegenerationScheduler> logger)
    {
        _scopeFactory = scopeFactory;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    public void RequestRegeneration()
    {
        lock (_gate)
        {
            if (_disposed) return;

            // A regeneration is already in flight — flag it so RunRegeneration() loops once
            // more rather than dropping this change.
            if (_running)
            {
                _dirtyDuringRun = true;
                return;
            }

            // Already counting down — coalesce into the pending run.
            if (_timer is not null) return;

            // Due after DebounceWindow with an infinite period, so the timer fires exactly once.
            _timer = new Timer(_ => RunRegeneration(), null, DebounceWindow, Timeout.InfiniteTimeSpan);
        }
    }

    private void RunRegeneration()
    {
        lock (_gate)
        {
            // The timer is cleared before the run, so a request made during the run sees _running
            // rather than a pending timer.
            _timer?.Dispose();
            _timer = null;
            _running = true;
        }

        try
        {
            // Never regenerate unless the runtime is fully running (e.g. not mid-install).
            if (_runtimeState.Level == RuntimeLevel.Run)
            {
                using IServiceScope serviceScope = _scopeFactory.CreateScope();
                // Services come from a scope that exists only for this run and is disposed when it
                // ends.
                IKeyValueService keyValueService = serviceScope.ServiceProvider.GetRequiredService<IKeyValueService>();
                SitemapService sitemapService = serviceScope.ServiceProvider.GetRequiredService<SitemapService>();
                LlmsTxtService llmsTxtService = serviceScope.ServiceProvider.GetRequiredService<LlmsTxtService>();

                sitemapService.Generate();

                // The sitemap is always generated, but llms.txt only when the stored settings
                // enable it.
                if (SeoSettingsReader.IsLlmsTxtEnabled(keyValueService, _logger))
                {
                    llmsTxtService.Generate();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bellenor SEO: background sitemap/llms.txt regeneration failed.");
        }
        finally
        {
            bool rerun;
            lock (_gate)
            {
                // This sits in finally so _running resets after an error or a skipped run too.
                _running = false;
                rerun = _dirtyDuringRun;
                _dirtyDuringRun = false;
            }

            if (rerun)
            {
                // Called outside the lock, this starts a fresh 10-second countdown; any number of
                // requests during the run give one follow-up run, or none after Dispose.
                RequestRegeneration();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A run already under way is not stopped; only its follow-up request is dropped.
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
