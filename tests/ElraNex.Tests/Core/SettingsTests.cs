using ElraNex.Core.Settings;
using Xunit;

namespace ElraNex.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void Reassigning_a_taken_gesture_moves_it_and_survives_a_reload_of_the_overrides()
    {
        var map = KeyboardShortcutMap.Resolve(null);
        var save = map.Get("File.Save");

        var declined = map.Assign("File.Open", save, reassign: false, out _);
        Assert.Same(map, declined);

        var moved = map.Assign("File.Open", save, reassign: true, out var overrides);
        Assert.Equal(save, moved.Get("File.Open"));
        Assert.True(moved.Get("File.Save").IsUnbound);
        Assert.True(moved.TryMatch(save.Ctrl, save.Shift, save.Alt, save.Key, out var id));
        Assert.Equal("File.Open", id);

        var reloaded = KeyboardShortcutMap.Resolve(overrides);
        Assert.Equal(save, reloaded.Get("File.Open"));
        Assert.True(reloaded.Get("File.Save").IsUnbound);
    }
}
