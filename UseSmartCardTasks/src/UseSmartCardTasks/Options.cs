/*
 * Holds the settings parsed from the command line; the member names of CommandFor are the accepted
 * values of the command flag.
 */
using System;
using SmartCardTasks;

namespace UseSmartCardTasks {
  
  enum CommandFor {
    create_cert,
    get_cert,
    card_create,
    card_remove,
    upgrade
  }

  sealed class Options {
    public CommandFor Command { get; set;}
    
    public string Action { get; set;}

    public string CaUrl { get; set;}

    public string Template { get; set;}

    public bool Interactive { get; set; }
  }
}
