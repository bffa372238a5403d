/*
 * Maps a path to labels by keyword after running it through Search.Fold. Rooms returns every
 * matching room, and Suggest returns the first matching rule's label or Neclasificate. Element 0
 * of each array is the label and is never searched for.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Talnozo.Core;

public static class Classifier
{
    /// <summary>
    /// Row order decides ties: a path that matches both a furniture word and a lighting word gets
    /// Mobilier, because that row comes first.
    /// </summary>
    private static readonly string[][] Rules =
    {
        new[] {"Mobilier","chair","scaun","sofa","canapea","table","masa","desk","birou","bed","pat","furniture","мебел","стул","стол","кроват"},
        new[] {"Sanitare","sink","lavoar","toilet","wc","washbasin","bathtub","cada","shower","dus","sanitar","раковин","унитаз","ванн"},
        new[] {"Iluminat","lamp","light","lumina","iluminat","pendant","свет","ламп","люстр"},
        new[] {"Uși","door","usa","usi","двер"},
        new[] {"Ferestre","window","fereastra","ferestre","окн"},
        new[] {"Vegetație","plant","tree","copac","vegetat","flower","растен","дерев"},
        new[] {"Echipamente","appliance","fridge","frigider","oven","cuptor","washer","холодильник","техник"}
    };

    public static List<string> Rooms(string path)
    {
        string folded = Search.Fold(path);
        string[][] roomKeywords =
        {
            new[] {"Bucătărie","bucatarie","kitchen","кухня"},
            new[] {"Living","living","lounge","гостиная"},
            new[] {"Dormitor","dormitor","bedroom","спальня"},
            new[] {"Baie","baie","bathroom","ванная"},
            new[] {"Birou","birou","office","офис"},
            new[] {"Exterior","exterior","outdoor","garden","gradina"}
        };
        // Unlike Suggest, this does not fold the keywords. Each keyword must have no letter or
        // digit on either side, and the result may be empty.
        return roomKeywords.Where(room => room.Skip(1).Any(keyword =>
            Regex.IsMatch(folded, "(?<![\\p{L}\\p{N}])" + Regex.Escape(keyword) + "(?![\\p{L}\\p{N}])"))).Select(room => room[0]).ToList();
    }

    public static string Suggest(string path)
    {
        string folded = Search.Fold(path);
        // Words longer than three characters need only a leading boundary, so lamp can match at
        // the start of a longer word. Short words such as wc must stand alone.
        return Rules.FirstOrDefault(rule => rule.Skip(1).Any(word =>
            Regex.IsMatch(folded, "(?<![\\p{L}\\p{N}])" + Regex.Escape(Search.Fold(word)) + (word.Length <= 3 ? "(?![\\p{L}\\p{N}])" : ""))))?[0] ?? "Neclasificate";
    }
}
