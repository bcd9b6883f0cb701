namespace BloodborneLauncher.Core;

/// <summary>How a log line is coloured; Info is the plain default.</summary>
public enum LogLevel { Info, Step, Good, Warn, Bad }
