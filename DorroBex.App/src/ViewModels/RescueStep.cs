namespace DorroBex.App.ViewModels;

/// <summary>The rescue wizard's steps, one Show* flag each on RescueViewModel.</summary>
public enum RescueStep { Intro, WaitInsert, Working, AwaitingCode, Done, AlreadyCydenixKey, Failed }
