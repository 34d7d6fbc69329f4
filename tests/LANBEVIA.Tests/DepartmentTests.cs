/*
 * Exercises department create, rename, move, copy, style and delete, plus batch document delete,
 * each test on its own temporary TestWorkspace whose Workflow saves to a Store that the test
 * reloads to see what was kept. Departments are addressed by the integer indices
 * CreateDepartmentsAsync returns. Sub-department names and document sectors hold slash-joined
 * paths, so the asserts follow those paths through renames, moves and copies. The refusal tests
 * snapshot the store before the bad calls and compare it after, so any partial save would fail
 * them.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Tests;

/// <summary>Departments and the document list's batch delete, through the workflow calls MainPage makes.</summary>
public sealed class DepartmentTests
{
    [Fact]
    public async Task DepartmentsAreCreatedRenamedMovedCopiedStyledAndDeletedWithTheirDocuments()
    {
        using var workspace = new TestWorkspace();
        var workflow = workspace.Workflow;
        // Parent 0 is used for the first level; the returned indices come back in the order of the
        // names, so top[0] is Finance and top[1] is Kitchen.
        var top = await workflow.CreateDepartmentsAsync(0, ["Finance", "Kitchen"]);
        var (finance, kitchen) = (top[0], top[1]);
        var payroll = (await workflow.CreateDepartmentsAsync(finance, ["Payroll"]))[0];
        // The document's sector is a path of department names, which the later asserts expect to
        // be rewritten when Payroll moves.
        var document = await workspace.ImportWithFieldsAsync("Finance/Payroll");

        await workflow.RenameSectorAsync("Finance", "Accounts", sectorIndex: finance);
        await workflow.MoveDepartmentAsync(payroll, kitchen);
        var copy = await workflow.CopyDepartmentAsync(kitchen, 0, "Kitchen copy");
        await workflow.SetDepartmentIconAsync(finance, DepartmentIconKind.Team);
        await workflow.SetDepartmentTileColorAsync(finance, "#1e88e5");
        await workflow.SetSectorVisibilityAsync(finance, false);
        // The padded text is expected back trimmed, as "Sign here".
        await workflow.SetTabletHeaderTextAsync("  Sign here  ");
        var moved = await workspace.Store.LoadAsync();

        Assert.Equal("Accounts", moved.SectorNames[finance]);
        // Payroll's stored name is its full path, so moving it under Kitchen changes it from
        // "Finance/Payroll" to "Kitchen/Payroll".
        Assert.Equal("Kitchen/Payroll", moved.SectorNames[payroll]);
        Assert.Equal(kitchen, moved.SectorParents[payroll]);
        Assert.Equal("Kitchen/Payroll", moved.Documents.Single(item => item.Id == document.Id).Sector);
        Assert.Equal("Kitchen copy", moved.SectorNames[copy]);
        Assert.Contains(moved.SectorNames, pair => pair.Value == "Kitchen copy/Payroll" && moved.SectorParents[pair.Key] == copy);
        Assert.Contains(moved.Documents, item => item.Id != document.Id && item.Sector == "Kitchen copy/Payroll" && item.Confirmations.Count == 0);
        Assert.Equal(DepartmentIconKind.Team, moved.SectorIcons[finance]);
        // The colour is given in lower case and expected stored in upper case.
        Assert.Equal("#1E88E5", moved.SectorTileColors[finance]);
        Assert.False(moved.SectorVisibility[finance]);
        Assert.Equal("Sign here", moved.TabletHeaderText);

        // Kitchen still holds Payroll and its document; with a destination the delete removes both
        // departments and moves the document to Finance, which is now named Accounts.
        await workflow.DeleteDepartmentAsync(kitchen, moveActiveDocumentsTo: finance);
        var deleted = await workspace.Store.LoadAsync();

        Assert.False(deleted.SectorNames.ContainsKey(kitchen));
        Assert.False(deleted.SectorNames.ContainsKey(payroll));
        Assert.Equal("Accounts", deleted.Documents.Single(item => item.Id == document.Id).Sector);
    }

    [Fact]
    public async Task EmptyDuplicateOrCyclicDepartmentChangesAreRefusedAndNothingIsSaved()
    {
        using var workspace = new TestWorkspace();
        var workflow = workspace.Workflow;
        var finance = (await workflow.CreateDepartmentsAsync(0, ["Finance"]))[0];
        var payroll = (await workflow.CreateDepartmentsAsync(finance, ["Payroll"]))[0];
        var before = await workspace.Store.LoadAsync();

        await Assert.ThrowsAsync<ArgumentException>(() => workflow.CreateDepartmentsAsync(0, ["   "]));
        await Assert.ThrowsAsync<ArgumentException>(() => workflow.CreateDepartmentsAsync(0, ["Kitchen", "a/b"]));
        await Assert.ThrowsAsync<ArgumentException>(() => workflow.CopyDepartmentAsync(finance, 0, ""));
        // "finance" differs from "Finance" only in case and is still refused as a duplicate.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.CreateDepartmentsAsync(0, ["finance"]));
        // Moving Finance under its own child Payroll would form a cycle.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.MoveDepartmentAsync(finance, payroll));
        // Payroll is already a second-level department, and creating below it is expected to be
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.CreateDepartmentsAsync(payroll, ["Deeper"]));

        var after = await workspace.Store.LoadAsync();
        Assert.Equal(before.SectorNames, after.SectorNames);
        Assert.Equal(before.SectorParents, after.SectorParents);
    }

    [Fact]
    public async Task DeletingADepartmentWithActiveDocumentsNeedsADestination()
    {
        using var workspace = new TestWorkspace();
        var finance = (await workspace.Workflow.CreateDepartmentsAsync(0, ["Finance"]))[0];
        await workspace.ImportWithFieldsAsync("Finance");

        // Without moveActiveDocumentsTo the delete throws, and the next line shows the department
        // is still there.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.Workflow.DeleteDepartmentAsync(finance));
        Assert.Equal("Finance", (await workspace.Store.LoadAsync()).SectorNames[finance]);
    }

    [Fact]
    public async Task BatchDeleteRemovesOnlyTheVisibleTickedDocuments()
    {
        using var workspace = new TestWorkspace();
        var first = await workspace.ImportWithFieldsAsync();
        var second = await workspace.ImportWithFieldsAsync();
        var hidden = await workspace.ImportWithFieldsAsync();
        var batch = new DocumentBatchSelection();
        batch.SetActive(true);
        // All three documents are first reconciled as visible, so SelectAll ticks all three.
        batch.ReconcileVisible([first.Id, second.Id, hidden.Id]);
        batch.SelectAll(true);
        // Reconciling again without the hidden document drops its tick, so DeleteTargets yields
        // only first and second.
        batch.ReconcileVisible([first.Id, second.Id]);

        await workspace.Workflow.DeleteDocumentsAsync(batch.DeleteTargets(openDocument: null));

        var data = await workspace.Store.LoadAsync();
        Assert.Equal([hidden.Id], data.Documents.Select(item => item.Id));
        Assert.False(File.Exists(first.WorkingCopyPath));
        Assert.True(File.Exists(hidden.WorkingCopyPath));
        await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.Workflow.DeleteDocumentsAsync([hidden.Id, Guid.NewGuid()]));
        Assert.Single((await workspace.Store.LoadAsync()).Documents);
    }
}
