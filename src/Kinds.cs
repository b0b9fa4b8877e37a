namespace AshWeather;

// The weather states, in the order of WeatherStates.All.
public enum WeatherKind { Clear, Overcast, Fog, Windy, Rain, HeavyRain, Snow, Dust, Ashfall }

// The severe events: None, then the order of SevereEvents.All.
public enum SevereKind { None, Blizzard, ColdSnap, HeatWave, DustStorm, AshStorm, AcidRain, Thunderstorm }

// The seasons, in the order of Calendar.SeasonNames.
public enum Season { Planting, LongGreen, Harvest, Lean }

// What comes down and collects on the ground.
public enum Fall { None, Water, Snow, Dust, Ash }

public enum BodyHeatKind { Hypothermia, Heatstroke }

// When a heat source gives its heat.
public enum HeatWhen { Always, Worked, Powered, Lit, Damp }

// What a piece of severe-event news tells.
public enum NewsKind { Warning, Started, Ended, Strike }
