namespace ALDENO.Exceptions;

/// <summary>Two player records that must be merged first, because both hold games.</summary>
public class MergePlayersException(string message) : Exception(message);
