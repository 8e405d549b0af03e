/*
 * Runs edits in sequence, each on the project the previous one returned. Null entries are skipped
 * and a null list counts as empty.
 */
namespace EVRARO.Editing;

using System;
using System.Collections.Generic;

/// <summary>여러 편집을 한 번에 실행합니다. 중간에 막히면 통째로 막혔다고 보고합니다.</summary>
public sealed record BatchCommand(string Label, IReadOnlyList<EditCommand> Commands) : EditCommand(Label) {
    public override EditResult Apply(Project project) {
        ArgumentNullException.ThrowIfNull(project);
        var current = project;
        foreach (var command in Commands ?? []) {
            if (command is null) continue;
            var result = command.Apply(current);
            // Refuses against the original input, so the results of earlier steps are discarded.
            if (result.Refused) return CommandHelpers.Refuse(project, result.Refusal);
            current = result.Project;
        }
        return new EditResult(current, null);
    }
}
