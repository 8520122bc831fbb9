// TemplateBuilder.cs is written against these namespaces without using lines of its own.
global using System;
global using System.Collections.Generic;
global using System.Linq;
