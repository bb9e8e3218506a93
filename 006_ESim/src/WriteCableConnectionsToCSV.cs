/*
 * Exports the expected cable connections of two managers as a semicolon-separated file on the
 * user's desktop. Start caches the first manager's list and builds the path. PrintConnectionsCSV,
 * also reachable from the context menu, writes one section per manager. It shortens object names
 * with the three Extract helpers and translates colours. It must run after Start, since the cached
 * list is read there.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class WriteCableConnectionsToCSV : MonoBehaviour
{
    [SerializeField] private CorrectCableingStateManager CorrectCableingStateManager;
    [SerializeField] private CorrectCableingStateManagerOneEnded BedienkastenCableing;
    public string filePath;

    System.Collections.Generic.List<CableConnection> correctConnectionsHard;

    private void Start()
    {
        correctConnectionsHard = CorrectCableingStateManager.correctConnectionsHard;
        var docPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
        var filename = "Kabelverbindungen.csv";
        // Once Start runs, this replaces any filePath set in the inspector.
        filePath = Path.Combine(docPath, filename);
    }

    [ContextMenu(itemName: "Print Connections CSV")]
    public void PrintConnectionsCSV()
    {
        // write the cable type and destination id to the CSV file
        StringBuilder terminal_list = new StringBuilder();
        terminal_list.AppendLine("Schaltschrank:;");
        terminal_list.AppendLine("Farbe:;Knotenpunkt-Anschlüsse:");
        foreach (var list in correctConnectionsHard)
        {
            terminal_list.Append(TranslateCableColor(list.cableColor) + ";");
            foreach (var conn in list.cableMeshes)
            {
                terminal_list.Append(ExtractNameFromCableMesh(conn.name) + ";");
            }
            terminal_list.AppendLine();
        }
        terminal_list.AppendLine();
        terminal_list.AppendLine("Bedienkasten:;");
        terminal_list.AppendLine("Farbe:;Knotenpunkt-Anschlüsse:");
        foreach (var list in BedienkastenCableing.correctConnectionsHard)
        {
            // A row with no second connection gets "-" in place of a colour. The second snap field
            // name is appended only when it is present.
            if (list.connection2 == null)
            {
                terminal_list.Append("-;");
            }
            else
            {
                terminal_list.Append(TranslateCableColor(list.cableColor) + ";");
            }
            terminal_list.Append(ExtractNameFromX3CableEnd(list.correctOneEndedCable.name) + ";");
            terminal_list.Append(ExtractNameFromX3Snapfield(list.connection1.name) + ";");
            if (list.connection2 != null)
            {
                terminal_list.Append(ExtractNameFromX3Snapfield(list.connection2.name) + ";");
            }
            terminal_list.AppendLine();

        }
        File.WriteAllText(filePath, terminal_list.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Keeps everything after the first space, so "Cable A1" gives "A1". A name with no space, or
    /// whose only space is the last character, comes back unchanged.
    /// </summary>
    string ExtractNameFromCableMesh(string data)
    {
        // Leerzeichen finden
        int index = data.IndexOf(' ');

        // überprüfen ob Leerzeichen exisitert & ob Text ab der Stelle exisitert
        if (index != -1 && index + 1 < data.Length)
        {
            // ab dem Leerezeichen bis zum Ende wird der Teil gefiltert
            return data.Substring(index + 1);
        }

        return data;
    }
    /// <summary>
    /// Turns a name whose second and third words are "End" and an integer into "X3:&lt;n&gt;", so
    /// "Cable End 12" gives "X3:12". The first word and any words after the third are ignored.
    /// Other names come back unchanged.
    /// </summary>
    string ExtractNameFromX3CableEnd(string data)
    {
        // Splitte den Input-String bei Leerzeichen
        string[] parts = data.Split(' ');

        // prüft, ob der String nach dem Split mindestens X-Elemente hat
        if (parts.Length >= 3)
        {
            string id1 = parts[1];
            string id2 = parts[2];

            // findet heraus ob es sich um einen x3 kabelanschluss handelt
            if (id1 == "End" && int.TryParse(id2, out int id))
            {
                return $"X3:{id}";
            }
        }

        return data;

    }

    /// <summary>
    /// Drops the first two words and rejoins the rest with spaces, so "Snap Field K1 A2" gives "K1
    /// A2". Names with fewer than three words come back unchanged.
    /// </summary>
    string ExtractNameFromX3Snapfield(string data)
    {
        string[] parts = data.Split(' ');

        // prüft, ob der String nach dem Split mindestens X-Elemente hat
        if (parts.Length >= 3)
        {
            // Nimmt alle Teile ab dem dritten Wort
            return string.Join(" ", parts, 2, parts.Length - 2);
        }
        else
        {
            return data;
        }

    }
     /// <summary>
     /// Maps four colours to their German names and falls back to the enum name for any other
     /// value.
     /// </summary>
     string TranslateCableColor(WireController.WIRECOLOR cableColor)
    {
        switch (cableColor)
        {
            case WireController.WIRECOLOR.Black:
                return "schwarz";
            case WireController.WIRECOLOR.DarkBlue:
                return "dunkelblau";
            case WireController.WIRECOLOR.YellowGreen:
                return "grün/gelb";
            case WireController.WIRECOLOR.LightBlue:
                return "hellblau";
            default:
                return cableColor.ToString();
        }
    }
}
