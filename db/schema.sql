-- The competition database's tables, as the app's SQL (src/Data.cs) uses them. The scoring server
-- creates one such database a competition. Judge columns are for judge 9, the difficulty judge.
CREATE TABLE Competition (Name text, Venue text, CompetitionDate text);
CREATE TABLE TSVersion (Version text);
CREATE TABLE Settings (Name text, SValue text NOT NULL DEFAULT '', IValue text NOT NULL DEFAULT '');
CREATE TABLE Classes (ClassID integer PRIMARY KEY, Class text, Discipline text, Skills text);
CREATE TABLE Entrants (ID integer PRIMARY KEY, Name text, Club text, Grade text, Gender text, AgeGroup text,
                       ClassID integer REFERENCES Classes);
CREATE TABLE PanelStatus (Panel integer, Round integer, Entrant integer, Status text, Concurrent text, Label text,
                          StatusJ9 text, TStamp timestamp);
CREATE TABLE Panels (Panel integer PRIMARY KEY, BindJ9 text);
CREATE TABLE Scores (Panel integer, Judge integer, Entrant integer, Round integer,
                     D1 integer, D2 integer, D3 integer, D4 integer, D5 integer, D6 integer, D7 integer,
                     D8 integer, D9 integer, D10 integer, D11 integer, Pen integer, Bon integer);
