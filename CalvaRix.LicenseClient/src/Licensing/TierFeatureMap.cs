using System;
using System.Collections.Generic;
using CalvaRix.LicenseClient.Models;

namespace CalvaRix.LicenseClient.Licensing;

/// <summary>
/// Bir ürünün <see cref="LicenseTier"/> → özellik kümesi eşlemesi.
///
/// Elle bir tablo doldurmak yerine <b>tier başı eklenen</b> bayraklar verilir, eşleme miras kurar:
/// <c>Enterprise = Free ∪ ProAdds ∪ EnterpriseAdds</c>.
///
/// <para><b>Trial</b> hangi tier'ın kümesine denk geldiği kurucuda açıkça verilir
/// (varsayılan Pro).</para>
/// </summary>
public sealed class TierFeatureMap<TFeature> where TFeature : struct, Enum
{
    private readonly HashSet<TFeature> _free, _pro, _enterprise;
    private readonly LicenseTier _trialEquivalent;

    public TierFeatureMap(IEnumerable<TFeature> free,
                          IEnumerable<TFeature>? proAdds = null,
                          IEnumerable<TFeature>? enterpriseAdds = null,
                          LicenseTier trialEquivalent = LicenseTier.Pro)
    {
        // Trial→Trial sonsuz özyineleme olurdu (çağrıda Stack Overflow, constructor'da değil);
        // constructor aşamasında reddet.
        if (trialEquivalent == LicenseTier.Trial)
            throw new ArgumentException("trialEquivalent Trial olamaz (sonsuz özyineleme).", nameof(trialEquivalent));

        // A null free sequence throws from the HashSet constructor.
        _free = new(free);
        // Each tier gets its own copy, so adding Pro flags never changes the Free set; duplicate
        // flags collapse.
        _pro = new(_free);
        if (proAdds != null) foreach (var f in proAdds) _pro.Add(f);
        _enterprise = new(_pro);
        if (enterpriseAdds != null) foreach (var f in enterpriseAdds) _enterprise.Add(f);
        _trialEquivalent = trialEquivalent;
    }

    /// <summary><paramref name="flag"/> bu tier'da (miras dahil) etkin mi?</summary>
    public bool Has(LicenseTier tier, TFeature flag) => EffectiveSet(tier).Contains(flag);

    /// <summary>
    /// Returns a fresh copy so callers cannot alter the shared sets.
    /// </summary>
    public IReadOnlyCollection<TFeature> Features(LicenseTier tier) => [.. EffectiveSet(tier)];

    /// <summary>
    /// Trial recurses only once, never to itself, because the constructor rejects Trial; any
    /// undefined tier value falls back to the Free set.
    /// </summary>
    private HashSet<TFeature> EffectiveSet(LicenseTier tier) => tier switch
    {
        LicenseTier.Free => _free,
        LicenseTier.Pro => _pro,
        LicenseTier.Enterprise => _enterprise,
        LicenseTier.Trial => EffectiveSet(_trialEquivalent),
        _ => _free,
    };
}
