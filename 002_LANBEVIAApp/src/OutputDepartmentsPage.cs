/*
 * Declares records for a department choice, which holds its parent id and number, and for the
 * page's labels.
 */
using LANBEVIA.App.Services;
namespace LANBEVIA.App;
public sealed record DepartmentAssignmentOption(int Id,int ParentId,string Name,int Number);
public sealed record DepartmentAssignmentLabels(string Departments,string Back,string Save,string Cancel,string Selected);
