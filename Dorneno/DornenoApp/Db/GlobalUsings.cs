// The item files name the Db namespace bare (Db.Index.NONE, Db.DbProvider.Oracle); a using of
// Dorneno.DornenoApp does not bring its sub-namespace in, so the name is given once for all files.
global using Db = Dorneno.DornenoApp.Db;
