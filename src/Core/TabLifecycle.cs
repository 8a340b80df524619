/*
 * Names the states a tab moves through, from active to discarded.
 */
namespace Sellelix.Core;

public enum TabLifecycle
{
    Active,
    Warm,
    Sleeping,
    Discarded,
}
