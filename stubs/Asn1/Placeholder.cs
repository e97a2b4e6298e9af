namespace PopcV3 { }
