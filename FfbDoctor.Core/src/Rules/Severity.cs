namespace FfbDoctor.Core.Rules;

/// <summary>How bad a finding is. Declared worst first, so sorting by it puts criticals on top.</summary>
public enum Severity
{
    Critical,
    Overlap,
    Info,
}

/// <summary>The test a rule runs against one setting.</summary>
public enum TestOp
{
    Is,
    Gt,
    Gte,
    Lt,
    Lte,
    Eq,
    Ne,
    DiffersFrom,
    Exists,
}
