/*
 * Starts the /chat/completions stand-in for tries by hand: `dotnet run --project
 * stubs/OcrChatServer -- [port] [key]`, then point the OCR settings at the printed address.
 */
using OcrChatServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
using var server = new ChatServer(args.Length > 1 ? args[1] : "local-key", port);
Console.WriteLine($"OCR chat stand-in: API address {server.BaseAddress}, key {(args.Length > 1 ? args[1] : "local-key")}. Press Enter to stop.");
Console.ReadLine();
