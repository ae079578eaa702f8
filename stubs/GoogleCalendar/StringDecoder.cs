// Stand-in for the obfuscator's string table. It decodes nothing: each number gives an opaque key
// made from that number, never plain text, so a value set under one number is not read under
// another.
namespace ManicTime.GoogleCalendar;

public static class StringDecoder
{
    public static string GetString(int number) => "string-" + number;
}
