// Many files of the first commit lost their using lines; these are the namespaces they need.
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using Quantum.Framework;
global using SCM.WMS7.Model.Models;
