namespace ETABSv1 { }
