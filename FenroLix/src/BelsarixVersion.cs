public static class BelsarixVersion
{
    public static string Number = "1.2.4";
    public static string Phase = "Commercial";
    public static string Reason = "";
    public static string Source = "";
    public static string Client = "Belsarix";

#if DEBUG
    public static string Configuration = "Debug";
#else
    public static string Configuration = "Shipping";
#endif
}
