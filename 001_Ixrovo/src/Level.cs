namespace Ixrovo
{
    // Status level of a finding.
    public enum Level { Good = 0, Warn = 1, Bad = 2, Unknown = 3 }
}
