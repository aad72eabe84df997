/*
 * An immutable record pairing a nullable id with a title and count, where equality compares all
 * three values.
 */
namespace GarnoNor.WPF.ViewModels;

public sealed record CourseCategoryGroup(long? Id, string Title, int Count);
