namespace Calendar.Core.ICal;

/// <summary>RECUR FREQ, in order, so CompareTo gives granularity order.</summary>
public enum Frequency { Secondly, Minutely, Hourly, Daily, Weekly, Monthly, Yearly }
