// Plays the platform's part: starts FractalDots through MauiProgram on the stand-in MAUI platform
// at 800x600, lets the first preset play for a few seconds, and writes the screen to the PNG named.
using FractalDots;
using MauiPlatform;

var path = Path.GetFullPath(args.Length > 0 ? args[0] : "fractaldots.png");
using var platform = new StandInPlatform(MauiProgram.CreateMauiApp(), 800, 600, Path.GetDirectoryName(path)!);
platform.Run(TimeSpan.FromSeconds(3));
File.WriteAllBytes(path, platform.ScreenPng());
Console.WriteLine($"Wrote {path}");
