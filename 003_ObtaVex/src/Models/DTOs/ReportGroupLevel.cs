/*
 * Lists the fields a report can group rows by. None is zero and the rest are numbered implicitly,
 * so inserting a member renumbers every later one.
 */
namespace ObtaVex.Models.DTOs;

public enum ReportGroupLevel
{
    None = 0,
    Date,
    Month,
    Company,
    Division,
    Party,
    Product,
    Area,
    City,
    Salesman,
    Route,
    Item,
    ItemGroup,
    ItemCategory,
    AccountGroup,
    Category,
    State,
    Doctor,
    Designation,
    Parent,
    Nature,
    Statement,
    Hsn,
    Tax,
    DrugSalt,
    AppliesTo,
    Effect,
    Rate,
    DocumentType,
    MainCompany
}
