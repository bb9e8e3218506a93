/// <summary>
/// Kinds of probe: a single probe or a SchuKo probe.
/// </summary>
public enum ProbeType
{
    Single,
    SchuKo
}
