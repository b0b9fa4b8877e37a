namespace AshWeather;

/// <summary>
/// One colonist's weather state, saved with the world. Cold, Heat, Wet and Ash are 0..1 levels;
/// the hour clocks count time in the conditions that injure; Hypothermia and Heatstroke are
/// BodyHeat's severities.
/// </summary>
public sealed class Meters
{
    public double Cold, Heat, Wet, Ash;
    public double FreezeHours, HeatHours, AcidHours;
    public double StormStrain;
    public double Hypothermia, Heatstroke;

    public bool IsZero => Cold == 0 && Heat == 0 && Wet == 0 && Ash == 0 && FreezeHours == 0
        && HeatHours == 0 && AcidHours == 0 && StormStrain == 0 && Hypothermia == 0 && Heatstroke == 0;
}

// Where a colonist stands this step and what they feel there.
public struct Situation
{
    public double FeltC, ComfortMin, ComfortMax;
    public bool Sheltered, NearHeat, Enclosed, Severe;
}

// The weather moods a colonist shows. Cold and Heat are 0 (none), 1 (mild) or 2 (severe).
public struct MoodStatus
{
    public int Cold, Heat;
    public bool Soaked, Ash, ByFire, Snug;
}
