/*
 * Theme choices numbered 0 to 2 in declaration order, so reordering members renumbers stored
 * values.
 */
namespace rallezo.Domain.Entities;

public enum AppTheme
{
    FollowWindows,
    Light,
    Dark,
}
