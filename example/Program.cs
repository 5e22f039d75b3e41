/*
 * Builds a keyed product collection and an in-stock view sorted by name. It then changes only the
 * collection, printing each change event from both and the view's contents after every step.
 */
using System;
using System.Linq;
using Portables.Collections;

// A keyed collection of products by id, and a view of those in stock, sorted by name.
var products = new ObservableKeyedCollection<int, Product>(p => p.Id);
products.Add(new Product(1, "pear", 4));
products.Add(new Product(2, "apple", 0));
products.Add(new Product(3, "fig", 7));

// Handlers are attached after the first three adds, so those adds print nothing. Math.Max picks
// whichever index the event sets, because the unused one is -1; a Reset sets both, so it prints
// -1.
products.CollectionChanged += (s, e) => Console.WriteLine($"  collection: {e.Action} at {Math.Max(e.NewStartingIndex, e.OldStartingIndex)}");
var inStock = new ObservableView<Product>(products, (a, b) => string.CompareOrdinal(a.Name, b.Name), p => p.Stock > 0);
inStock.CollectionChanged += (s, e) => Console.WriteLine($"  view: {e.Action} at {Math.Max(e.NewStartingIndex, e.OldStartingIndex)}");

void Show(string step)
{
    Console.WriteLine($"{step} -> in stock: {string.Join(", ", inStock.Cast<Product>().Select(p => p.Name))}");
}

Show("start");
products.Add(new Product(4, "kiwi", 2));
products.Add(new Product(5, "lime", 0));
Show("added kiwi, and lime (out of stock)");
products.AddOrUpdate(new Product(2, "apple", 5));
Show("apples restocked");
products.RemoveKey(1);
Show("pear removed");
products.Clear();
Show("cleared");

record Product(int Id, string Name, int Stock);
