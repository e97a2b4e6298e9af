namespace TWS_Constants { }
