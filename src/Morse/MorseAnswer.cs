/*
 * Immutable value holding a digit string with X, Y and Pitch numbers.
 */
namespace BrineVel.App.Morse;

internal readonly record struct MorseAnswer(string Digits, double X, double Y, double Pitch);
