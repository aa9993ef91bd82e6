namespace RenroTix.Drive.App.Windows;

/// <summary>A page that can reload its state on request.</summary>
public interface IRefreshable { void Refresh(); }
