// Many files of the first commit lost their using lines; these are the namespaces they need.
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using Quantum.Framework;
global using SCM.WMS7.Model.Models;
global using JsonEx = Quantum.FrameWorkCore.JsonEx;
global using UserSession = Quantum.FrameWorkCore.UserSession;
global using SessionEx = Quantum.FrameWorkCore.Cache.SessionEx;
global using ExceptionEx = Quantum.FrameWorkCore.ExceptionEx;
global using Microsoft.EntityFrameworkCore;
global using Quantum.FrameWorkCore.EFEx;
