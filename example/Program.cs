/*
 * Picks a route from the arguments, starts one Session, and hands it each line read from standard
 * input until input ends or Session.Run returns false. A line that is just "help" is answered here
 * with the command list and never reaches the session.
 */
namespace AshWeather.Example;

/// <summary>
/// The host: plays the game and the loader around the mod. Usage:
/// AshWeather.Example [--route loader|native|none], then commands on standard input (help lists them).
/// </summary>
public static class Program
{
    const string Help = """
        run <hours>            run the game for some hours
        trigger <line>         write a dev trigger line for the mod to pick up
        menu [label]           list the dev menu, or run a command by its label
        settings               the settings page
        setting <id> <value>   change a setting (on/off, a choice, a number)
        save <slot>            save the game
        load <slot>            load a saved game
        hud                    the forecast chip, its tooltip and the calendar
        readout <name>[#n]     open an entity's readout (by dec name or colonist)
        press <button>         press a button on the open readout
        health <colonist>      a colonist's health readout
        select <colonist>      select a colonist (none clears)
        alerts                 the alerts shown
        colonists              where each colonist is and how they are
        quit
        """;

    public static void Main(string[] args)
    {
        int at = Array.IndexOf(args, "--route");
        // A trailing "--route" with no value after it falls back to "loader": with args of just
        // "--route", at + 1 is 1, which is not below the length of 1.
        string route = at >= 0 && at + 1 < args.Length ? args[at + 1] : "loader";
        var session = Session.Start(route, Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim() == "help") { Console.WriteLine(Help); continue; }
            // Run returns false only for "quit"; unknown commands keep the loop going.
            if (!session.Run(line)) break;
        }
    }
}
