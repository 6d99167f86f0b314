/*
 * Plain data classes with only auto-properties and no behaviour. Most pair an Id with a Name or
 * Code and a third value, and the property types differ between otherwise similar classes.
 */
using System;

public class ProductSourceModel
{

    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Number is typed object here and in BrandModel and SupplierModel, but string in
    /// ProductGroupModel.
    /// </summary>
    public object Number { get; set; }

}

public class BrandModel
{

    public string Id { get; set; }
    public string Name { get; set; }
    public object Number { get; set; }

}

public class SupplierModel
{

    public string Id { get; set; }
    public string Name { get; set; }
    public object Number { get; set; }

}

public class ProductGroupModel
{

    public string Id { get; set; }
    public string Name { get; set; }
    public string Number { get; set; }

}

public class VATCodeModel
{

    public string Id { get; set; }
    public string Code { get; set; }
    public decimal Percentage { get; set; }

}

public class ContentUnitModel
{

    public Object Id { get; set; }
    public String Short { get; set; }
    public string Description { get; set; }

}
