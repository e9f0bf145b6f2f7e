/*
 * Stand-in for the native Simple MAPI provider (Simple32.dll and Simple64.dll), which is not
 * rebuilt here. The build compiles this empty library for x86 and for x64, so each file carries
 * the PE machine type that MineVo and PrireZo check, and nothing else.
 */
internal static class SimpleMapi
{
}
